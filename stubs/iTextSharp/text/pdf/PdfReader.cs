// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
// It reads classic cross-reference tables and their incremental updates; it refuses files with
// cross-reference streams and encrypted files (BadPasswordException).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        private readonly Dictionary<int, int> _Xref = new Dictionary<int, int>();
        private readonly Dictionary<int, PdfObject> _Objects = new Dictionary<int, PdfObject>();
        private List<PdfIndirectReference> _PageRefs;
        private AcroFields _AcroFields;

        public PdfReader(Stream input)
            : this(ReadAll(input))
        {
        }

        public PdfReader(byte[] data)
        {
            Data = data;
            string text = Encoding.Latin1.GetString(data);
            if (text.IndexOf("%PDF-", 0, Math.Min(1024, text.Length), StringComparison.Ordinal) < 0)
                throw new IOException("PDF header signature not found");
            int startxref = text.LastIndexOf("startxref", StringComparison.Ordinal);
            if (startxref < 0)
                throw new IOException("startxref not found");
            LastXref = new PdfParser(this, data, startxref + 9).ReadInt();

            HashSet<int> visited = new HashSet<int>();
            for (int xref = LastXref; xref >= 0 && visited.Add(xref); )
            {
                PdfDictionary trailer = ReadXrefSection(xref);
                if (Trailer == null)
                    Trailer = trailer;
                PdfNumber prev = trailer.Get("Prev") as PdfNumber;
                xref = prev == null ? -1 : prev.IntValue;
            }
            if (Trailer.Contains(new PdfName("Encrypt")))
                throw new BadPasswordException("The PDF is encrypted; this reader does not decrypt.");
            Catalog = Trailer.GetDirect("Root") as PdfDictionary;
            if (Catalog == null)
                throw new IOException("Document catalog not found");
        }

        private static byte[] ReadAll(Stream input)
        {
            MemoryStream ms = new MemoryStream();
            input.CopyTo(ms);
            return ms.ToArray();
        }

        private PdfDictionary ReadXrefSection(int offset)
        {
            PdfParser parser = new PdfParser(this, Data, offset);
            if (parser.ReadToken() != "xref")
                throw new IOException("No cross-reference table at " + offset + ": cross-reference streams are not supported by this reader");
            while (true)
            {
                int mark = parser.Position;
                if (parser.ReadToken() == "trailer")
                    return (PdfDictionary)parser.ReadObject();
                parser.Position = mark;
                int start = parser.ReadInt();
                int count = parser.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    int objOffset = parser.ReadInt();
                    parser.ReadInt();
                    bool inUse = parser.ReadToken() == "n";
                    if (!_Xref.ContainsKey(start + i))
                        _Xref[start + i] = inUse ? objOffset : -1;
                }
            }
        }

        internal byte[] Data { get; private set; }

        /// <summary>Offset of the newest cross-reference table.</summary>
        internal int LastXref { get; private set; }

        internal PdfDictionary Trailer { get; private set; }

        public PdfDictionary Catalog { get; private set; }

        public PdfDictionary AcroForm
        {
            get { return Catalog.GetDirect("AcroForm") as PdfDictionary; }
        }

        public AcroFields AcroFields
        {
            get
            {
                if (_AcroFields == null)
                    _AcroFields = new AcroFields(this);
                return _AcroFields;
            }
        }

        internal PdfObject GetObject(int number)
        {
            PdfObject obj;
            if (_Objects.TryGetValue(number, out obj))
                return obj;
            int offset;
            if (!_Xref.TryGetValue(number, out offset) || offset < 0)
                return null;
            _Objects[number] = null; // a reference loop reads as null
            obj = new PdfParser(this, Data, offset).ReadIndirectObject();
            _Objects[number] = obj;
            return obj;
        }

        public static PdfObject GetPdfObjectRelease(PdfObject obj)
        {
            for (int depth = 0; obj is PdfIndirectReference && depth < 32; depth++)
            {
                PdfIndirectReference reference = (PdfIndirectReference)obj;
                obj = reference.Reader.GetObject(reference.Number);
            }
            return obj;
        }

        /// <summary>References of the pages in order.</summary>
        internal List<PdfIndirectReference> PageRefs
        {
            get
            {
                if (_PageRefs == null)
                {
                    _PageRefs = new List<PdfIndirectReference>();
                    AddPages(Catalog.Get("Pages"), 0);
                }
                return _PageRefs;
            }
        }

        private void AddPages(PdfObject node, int depth)
        {
            PdfDictionary dict = GetPdfObjectRelease(node) as PdfDictionary;
            if (dict == null || depth > 64)
                return;
            PdfArray kids = dict.GetDirect("Kids") as PdfArray;
            if (kids == null)
            {
                _PageRefs.Add((PdfIndirectReference)node);
                return;
            }
            foreach (PdfObject kid in kids.ArrayList)
                AddPages(kid, depth + 1);
        }

        public int NumberOfPages
        {
            get { return PageRefs.Count; }
        }

        internal PdfDictionary GetPage(int pageNum)
        {
            return (PdfDictionary)GetPdfObjectRelease(PageRefs[pageNum - 1]);
        }

        public Rectangle GetPageSizeWithRotation(int index)
        {
            PdfArray box = null;
            PdfNumber rotate = null;
            for (PdfDictionary node = GetPage(index); node != null; node = node.GetDirect("Parent") as PdfDictionary)
            {
                box = box ?? node.GetDirect("MediaBox") as PdfArray;
                rotate = rotate ?? node.GetDirect("Rotate") as PdfNumber;
            }
            float[] v = new float[4];
            for (int i = 0; i < 4; i++)
                v[i] = ((PdfNumber)GetPdfObjectRelease(box[i])).FloatValue;
            if (rotate != null && rotate.IntValue % 180 != 0)
                return new Rectangle(v[1], v[0], v[3], v[2]);
            return new Rectangle(v[0], v[1], v[2], v[3]);
        }

        public void Close()
        {
            _Objects.Clear();
        }
    }
}
