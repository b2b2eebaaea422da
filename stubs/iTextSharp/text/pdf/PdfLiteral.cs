// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System.IO;

namespace iTextSharp.text.pdf
{
    /// <summary>The keywords true, false and null.</summary>
    internal class PdfLiteral : PdfObject
    {
        private readonly string _Keyword;

        internal PdfLiteral(string keyword)
        {
            _Keyword = keyword;
        }

        internal override void ToPdf(Stream os)
        {
            Write(os, _Keyword);
        }
    }
}
