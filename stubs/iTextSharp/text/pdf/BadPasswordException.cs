// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System.IO;

namespace iTextSharp.text.pdf
{
    public class BadPasswordException : IOException
    {
        public BadPasswordException(string message) : base(message)
        {
        }
    }
}
