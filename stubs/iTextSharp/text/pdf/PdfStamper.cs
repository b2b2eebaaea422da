// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System.IO;

namespace iTextSharp.text.pdf
{
    public class PdfStamper
    {
        private PdfStamper(PdfSignatureAppearance appearance)
        {
            SignatureAppearance = appearance;
        }

        public PdfSignatureAppearance SignatureAppearance { get; private set; }

        /// <summary>The signature is always written as an incremental update, whatever append says.</summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            return new PdfStamper(new PdfSignatureAppearance(reader, os));
        }
    }
}
