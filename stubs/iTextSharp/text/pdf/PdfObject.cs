// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System.IO;
using System.Text;

namespace iTextSharp.text.pdf
{
    public abstract class PdfObject
    {
        internal abstract void ToPdf(Stream os);

        internal static void Write(Stream os, string text)
        {
            byte[] b = Encoding.Latin1.GetBytes(text);
            os.Write(b, 0, b.Length);
        }
    }
}
