// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System.Collections.Generic;
using System.IO;

namespace iTextSharp.text.pdf
{
    public class PdfDictionary : PdfObject
    {
        private readonly Dictionary<PdfName, PdfObject> _Map = new Dictionary<PdfName, PdfObject>();

        public PdfObject Get(PdfName key)
        {
            PdfObject value;
            return _Map.TryGetValue(key, out value) ? value : null;
        }

        internal PdfObject Get(string key)
        {
            return Get(new PdfName(key));
        }

        /// <summary>The value with indirect references resolved.</summary>
        internal PdfObject GetDirect(string key)
        {
            return PdfReader.GetPdfObjectRelease(Get(key));
        }

        public void Put(PdfName key, PdfObject value)
        {
            // Only a C# null removes the key in this stub. A parsed null keyword (a PdfLiteral) is
            // stored as an entry. iTextSharp's Put also removes the key when the value is its PDF
            // null object.
            if (value == null)
                _Map.Remove(key);
            else
                _Map[key] = value;
        }

        internal void Put(string key, PdfObject value)
        {
            Put(new PdfName(key), value);
        }

        public bool Contains(PdfName key)
        {
            return _Map.ContainsKey(key);
        }

        public PdfArray GetAsArray(PdfName key)
        {
            return PdfReader.GetPdfObjectRelease(Get(key)) as PdfArray;
        }

        internal IEnumerable<KeyValuePair<PdfName, PdfObject>> Entries
        {
            get { return _Map; }
        }

        internal override void ToPdf(Stream os)
        {
            Write(os, "<<");
            WriteEntries(os);
            Write(os, ">>");
        }

        /// <summary>The entries without the brackets.</summary>
        internal void WriteEntries(Stream os)
        {
            foreach (KeyValuePair<PdfName, PdfObject> entry in _Map)
            {
                entry.Key.ToPdf(os);
                Write(os, " ");
                entry.Value.ToPdf(os);
                Write(os, "\n");
            }
        }
    }
}
