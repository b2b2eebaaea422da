// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
// It reads classic cross-reference tables, cross-reference streams and object streams (PDF 1.5;
// hybrid files with /XRefStm) and their incremental updates; it refuses encrypted files
// (BadPasswordException).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        /// <summary>Object number -> { type, field 2, field 3 } as in a cross-reference stream: 0 free, 1 offset, 2 object stream and index.</summary>
        private readonly Dictionary<int, int[]> _Xref = new Dictionary<int, int[]>();
        private readonly Dictionary<int, byte[]> _ObjectStreams = new Dictionary<int, byte[]>();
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
            // Missing or broken cross-reference data ends in an IOException, here or in
            // ReadXrefSection; iTextSharp instead rebuilds the table by scanning the file for
            // objects.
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
            // Any /Encrypt entry throws, unlike iTextSharp, which opens files encrypted with an
            // empty user password or with a given owner password and decrypts their strings and
            // streams.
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

        /// <summary>Reads a classic table or a cross-reference stream; the older entries of an object give way to the newer.</summary>
        private PdfDictionary ReadXrefSection(int offset)
        {
            PdfParser parser = new PdfParser(this, Data, offset);
            if (parser.ReadToken() != "xref")
                return ReadXrefStream(offset);
            List<int> free = new List<int>();
            while (true)
            {
                int mark = parser.Position;
                if (parser.ReadToken() == "trailer")
                {
                    PdfDictionary trailer = (PdfDictionary)parser.ReadObject();
                    // a hybrid file: its stream holds the objects that the table leaves out or lists as free
                    PdfNumber xrefStm = trailer.Get("XRefStm") as PdfNumber;
                    if (xrefStm != null)
                        ReadXrefStream(xrefStm.IntValue);
                    foreach (int number in free)
                        AddEntry(number, new int[] { 0, 0, 0 });
                    return trailer;
                }
                parser.Position = mark;
                int start = parser.ReadInt();
                int count = parser.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    int objOffset = parser.ReadInt();
                    parser.ReadInt();
                    if (parser.ReadToken() == "n")
                        AddEntry(start + i, new int[] { 1, objOffset, 0 });
                    else
                        free.Add(start + i);
                }
            }
        }

        /// <summary>Reads the entries of a cross-reference stream (/W, /Index); its dictionary is the trailer of its section.</summary>
        private PdfDictionary ReadXrefStream(int offset)
        {
            PdfStream stream = new PdfParser(this, Data, offset).ReadIndirectObject() as PdfStream;
            if (stream == null || !new PdfName("XRef").Equals(stream.Get("Type")))
                throw new IOException("No cross-reference table or stream at " + offset);
            byte[] bytes = stream.GetDecodedBytes();
            PdfArray w = (PdfArray)stream.GetDirect("W");
            PdfArray index = stream.GetDirect("Index") as PdfArray;
            if (index == null)
            {
                index = new PdfArray();
                index.Add(new PdfNumber(0));
                index.Add(stream.GetDirect("Size"));
            }
            int pos = 0;
            for (int i = 0; i + 1 < index.Size; i += 2)
            {
                int start = ((PdfNumber)index[i]).IntValue;
                int count = ((PdfNumber)index[i + 1]).IntValue;
                for (int number = start; number < start + count; number++)
                {
                    // the type is 1 when its field has no bytes
                    int[] entry = { ((PdfNumber)w[0]).IntValue == 0 ? 1 : 0, 0, 0 };
                    for (int field = 0; field < 3; field++)
                        for (int b = 0; b < ((PdfNumber)w[field]).IntValue; b++)
                            entry[field] = (entry[field] << 8) | bytes[pos++];
                    AddEntry(number, entry);
                }
            }
            return stream;
        }

        private void AddEntry(int number, int[] entry)
        {
            if (!_Xref.ContainsKey(number))
                _Xref[number] = entry;
        }

        internal byte[] Data { get; private set; }

        /// <summary>Offset of the newest cross-reference table or stream.</summary>
        internal int LastXref { get; private set; }

        internal PdfDictionary Trailer { get; private set; }

        public PdfDictionary Catalog { get; private set; }

        /// <summary>
        /// Gives the raw /AcroForm dictionary, or null when the catalog has none; in iTextSharp
        /// this property returns a parsed PRAcroForm instead.
        /// </summary>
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
            int[] entry;
            if (!_Xref.TryGetValue(number, out entry) || entry[0] == 0 || entry[0] > 2)
                return null;
            _Objects[number] = null; // a reference loop reads as null
            obj = entry[0] == 1 ? new PdfParser(this, Data, entry[1]).ReadIndirectObject() : ReadFromObjectStream(entry[1], entry[2]);
            _Objects[number] = obj;
            return obj;
        }

        /// <summary>The object at index of the object stream: its header holds /N pairs of number and offset from /First.</summary>
        private PdfObject ReadFromObjectStream(int streamNumber, int index)
        {
            PdfStream stream = GetObject(streamNumber) as PdfStream;
            if (stream == null)
                return null;
            byte[] bytes;
            if (!_ObjectStreams.TryGetValue(streamNumber, out bytes))
            {
                bytes = stream.GetDecodedBytes();
                _ObjectStreams[streamNumber] = bytes;
            }
            PdfParser parser = new PdfParser(this, bytes, 0);
            for (int i = 0; i < index; i++)
            {
                parser.ReadInt();
                parser.ReadInt();
            }
            parser.ReadInt();
            parser.Position = ((PdfNumber)stream.GetDirect("First")).IntValue + parser.ReadInt();
            return parser.ReadObject();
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
            _ObjectStreams.Clear();
        }
    }
}
