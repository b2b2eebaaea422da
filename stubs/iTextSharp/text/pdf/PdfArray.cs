// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System.Collections;
using System.IO;

namespace iTextSharp.text.pdf
{
    public class PdfArray : PdfObject
    {
        private readonly ArrayList _List = new ArrayList();

        internal PdfArray()
        {
        }

        public ArrayList ArrayList
        {
            get { return _List; }
        }

        public int Size
        {
            get { return _List.Count; }
        }

        public PdfObject this[int idx]
        {
            get { return (PdfObject)_List[idx]; }
        }

        internal void Add(PdfObject obj)
        {
            _List.Add(obj);
        }

        internal override void ToPdf(Stream os)
        {
            Write(os, "[");
            foreach (PdfObject obj in _List)
            {
                obj.ToPdf(os);
                Write(os, " ");
            }
            Write(os, "]");
        }
    }
}
