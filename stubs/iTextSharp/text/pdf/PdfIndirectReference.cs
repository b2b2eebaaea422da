// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System.IO;

namespace iTextSharp.text.pdf
{
    internal class PdfIndirectReference : PdfObject
    {
        internal PdfIndirectReference(PdfReader reader, int number)
        {
            Reader = reader;
            Number = number;
        }

        internal PdfReader Reader { get; private set; }

        internal int Number { get; private set; }

        internal override void ToPdf(Stream os)
        {
            Write(os, Number + " 0 R");
        }
    }
}
