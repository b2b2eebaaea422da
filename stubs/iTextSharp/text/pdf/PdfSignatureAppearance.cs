// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
// The signature is written as an incremental update: signature dictionary with /ByteRange and a
// /Contents placeholder, field and widget with a blank appearance, AcroForm and page /Annots.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf
{
    public class PdfSignatureAppearance
    {
        public enum SignatureRender
        {
            Description,
            NameAndDescription,
            GraphicAndDescription
        }

        private readonly PdfReader _Reader;
        private readonly Stream _Output;
        private string _FieldName;
        private Rectangle _Rect;
        private int _Page = 1;
        private byte[] _Bytes;
        private int _ContentsStart;
        private int _ContentsEnd;

        internal PdfSignatureAppearance(PdfReader reader, Stream output)
        {
            _Reader = reader;
            _Output = output;
            SignDate = DateTime.Now;
        }

        /// <summary>
        /// PreClose never reads SignDate, Reason or Location and writes only CryptoDictionary's
        /// entries; iTextSharp builds the signature dictionary from them when CryptoDictionary is
        /// null.
        /// </summary>
        public DateTime SignDate { get; set; }
        public string Reason { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// Acro6Layers, Render, Layer2Font and both Layer2 alignments are never read, and a new
        /// field gets a blank appearance; iTextSharp draws the appearance layers from them.
        /// </summary>
        public bool Acro6Layers { get; set; }
        public SignatureRender Render { get; set; }
        public Font Layer2Font { get; set; }
        public int Layer2TextAlignment { get; set; }
        public int Layer2TextVAlignment { get; set; }
        public string AlternateName { get; set; }
        public PdfDictionary CryptoDictionary { get; set; }

        /// <summary>
        /// Ignores all its arguments, unlike iTextSharp, which keeps them to sign with and to build
        /// the signature dictionary; here CryptoDictionary must be set before PreClose.
        /// </summary>
        public void SetCrypto(ICipherParameters privKey, X509Certificate[] certChain, object[] crlList, PdfName filter)
        {
        }

        /// <summary>Signs into the existing blank signature field of that name.</summary>
        public void SetVisibleSignature(string fieldName)
        {
            // Unchecked here: an unknown name makes PreClose add a zero-size field on page 1,
            // where iTextSharp throws unless the name is an existing blank signature field.
            _FieldName = fieldName;
        }

        /// <summary>Signs into a new field at the rectangle of the page.</summary>
        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            _Rect = pageRect;
            _Page = page;
            // An existing name is accepted and PreClose signs into that field, ignoring rectangle
            // and page; iTextSharp throws if the name exists or contains a dot.
            _FieldName = fieldName;
        }

        /// <summary>Writes the update with a /Contents placeholder of exclusionSizes[/Contents] bytes (hex digits and brackets).</summary>
        public void PreClose(Hashtable exclusionSizes)
        {
            int contentsSize = (int)exclusionSizes[PdfName.CONTENTS];
            SortedDictionary<int, PdfObject> objects = new SortedDictionary<int, PdfObject>();
            int next = ((PdfNumber)_Reader.Trailer.GetDirect("Size")).IntValue;
            PdfIndirectReference sigRef = new PdfIndirectReference(_Reader, next++);
            PdfIndirectReference rootRef = (PdfIndirectReference)_Reader.Trailer.Get("Root");
            PdfDictionary catalog = _Reader.Catalog;

            PdfObject acroObj = catalog.Get("AcroForm");
            PdfDictionary acroForm = PdfReader.GetPdfObjectRelease(acroObj) as PdfDictionary;
            if (acroForm == null)
            {
                acroForm = new PdfDictionary();
                acroObj = new PdfIndirectReference(_Reader, next++);
                catalog.Put("AcroForm", acroObj);
                objects[rootRef.Number] = catalog;
            }
            if (acroObj is PdfIndirectReference)
                objects[((PdfIndirectReference)acroObj).Number] = acroForm;
            else
                objects[rootRef.Number] = catalog;
            acroForm.Put(PdfName.SIGFLAGS, new PdfNumber(3));

            PdfIndirectReference fieldRef = _FieldName == null ? null : _Reader.AcroFields.GetFieldReference(_FieldName);
            PdfDictionary field;
            if (fieldRef != null)
            {
                field = (PdfDictionary)PdfReader.GetPdfObjectRelease(fieldRef);
            }
            else
            {
                fieldRef = new PdfIndirectReference(_Reader, next++);
                field = new PdfDictionary();
                string name = _FieldName;
                for (int n = 1; name == null || _Reader.AcroFields.Fields.ContainsKey(name); n++)
                    name = "Signature" + n;
                Rectangle rect = _Rect ?? new Rectangle(0, 0, 0, 0);
                field.Put("FT", new PdfName("Sig"));
                field.Put(PdfName.TYPE, new PdfName("Annot"));
                field.Put("Subtype", new PdfName("Widget"));
                field.Put("T", new PdfString(name));
                field.Put("Rect", Numbers(rect.Left, rect.Bottom, rect.Right, rect.Top));
                field.Put("F", new PdfNumber(132));
                PdfIndirectReference pageRef = _Reader.PageRefs[_Page - 1];
                field.Put("P", pageRef);
                PdfDictionary page = _Reader.GetPage(_Page);
                objects[pageRef.Number] = page;
                AppendToArray(objects, page, "Annots", fieldRef);
                AppendToArray(objects, acroForm, "Fields", fieldRef);

                // blank appearance: no text is rendered
                PdfStream appearance = new PdfStream(new byte[0]);
                appearance.Put(PdfName.TYPE, new PdfName("XObject"));
                appearance.Put("Subtype", new PdfName("Form"));
                appearance.Put("BBox", Numbers(0, 0, rect.Right - rect.Left, rect.Top - rect.Bottom));
                PdfIndirectReference apRef = new PdfIndirectReference(_Reader, next++);
                objects[apRef.Number] = appearance;
                PdfDictionary ap = new PdfDictionary();
                ap.Put("N", apRef);
                field.Put("AP", ap);
            }
            field.Put("V", sigRef);
            if (AlternateName != null)
                field.Put("TU", new PdfString(AlternateName));
            objects[fieldRef.Number] = field;

            MemoryStream os = new MemoryStream();
            os.Write(_Reader.Data);
            PdfObject.Write(os, "\n");
            Dictionary<int, long> offsets = new Dictionary<int, long>();

            offsets[sigRef.Number] = os.Position;
            PdfObject.Write(os, sigRef.Number + " 0 obj\n<<");
            CryptoDictionary.WriteEntries(os);
            PdfObject.Write(os, "/ByteRange ");
            long byteRangePos = os.Position;
            PdfObject.Write(os, "[" + new string(' ', 48) + "]\n/Contents ");
            _ContentsStart = (int)os.Position;
            PdfObject.Write(os, "<" + new string('0', contentsSize - 2) + ">");
            _ContentsEnd = (int)os.Position;
            PdfObject.Write(os, ">>\nendobj\n");

            foreach (KeyValuePair<int, PdfObject> obj in objects)
            {
                offsets[obj.Key] = os.Position;
                PdfObject.Write(os, obj.Key + " 0 obj\n");
                obj.Value.ToPdf(os);
                PdfObject.Write(os, "\nendobj\n");
            }

            long xrefPos = os.Position;
            PdfObject.Write(os, "xref\n");
            List<int> numbers = new List<int>(offsets.Keys);
            numbers.Sort();
            for (int i = 0; i < numbers.Count; )
            {
                int run = 1;
                while (i + run < numbers.Count && numbers[i + run] == numbers[i] + run)
                    run++;
                PdfObject.Write(os, numbers[i] + " " + run + "\n");
                for (int j = i; j < i + run; j++)
                    PdfObject.Write(os, offsets[numbers[j]].ToString("D10") + " 00000 n\r\n");
                i += run;
            }
            PdfDictionary trailer = new PdfDictionary();
            trailer.Put("Size", new PdfNumber(next));
            trailer.Put("Root", rootRef);
            trailer.Put("Prev", new PdfNumber(_Reader.LastXref));
            trailer.Put("Info", _Reader.Trailer.Get("Info"));
            trailer.Put("ID", _Reader.Trailer.Get("ID"));
            PdfObject.Write(os, "trailer\n");
            trailer.ToPdf(os);
            PdfObject.Write(os, "\nstartxref\n" + xrefPos + "\n%%EOF\n");

            _Bytes = os.ToArray();
            string range = "0 " + _ContentsStart + " " + _ContentsEnd + " " + (_Bytes.Length - _ContentsEnd);
            System.Text.Encoding.ASCII.GetBytes(range).CopyTo(_Bytes, byteRangePos + 1);
        }

        private static PdfArray Numbers(params float[] values)
        {
            PdfArray array = new PdfArray();
            foreach (float v in values)
                array.Add(new PdfNumber(v));
            return array;
        }

        /// <summary>Adds item to the array under key of owner (which the caller rewrites); an indirect array is rewritten too.</summary>
        private static void AppendToArray(SortedDictionary<int, PdfObject> objects, PdfDictionary owner, string key, PdfObject item)
        {
            PdfArray array = PdfReader.GetPdfObjectRelease(owner.Get(key)) as PdfArray;
            if (array == null)
            {
                array = new PdfArray();
                owner.Put(key, array);
            }
            array.Add(item);
            if (owner.Get(key) is PdfIndirectReference)
                objects[((PdfIndirectReference)owner.Get(key)).Number] = array;
        }

        /// <summary>The bytes of the update outside /Contents: what the signature covers.</summary>
        public Stream RangeStream
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                ms.Write(_Bytes, 0, _ContentsStart);
                ms.Write(_Bytes, _ContentsEnd, _Bytes.Length - _ContentsEnd);
                ms.Position = 0;
                return ms;
            }
        }

        /// <summary>Puts /Contents of update into the placeholder and writes the document.</summary>
        public void Close(PdfDictionary update)
        {
            // Only /Contents of update is written, always in hex; iTextSharp writes each key of
            // update into its space reserved in PreClose.
            byte[] hex = System.Text.Encoding.ASCII.GetBytes(Convert.ToHexString(((PdfString)update.Get(PdfName.CONTENTS)).GetBytes()));
            if (hex.Length > _ContentsEnd - _ContentsStart - 2)
                throw new IOException("The signature does not fit the space reserved for /Contents");
            hex.CopyTo(_Bytes, _ContentsStart + 1);
            _Output.Write(_Bytes, 0, _Bytes.Length);
        }
    }
}
