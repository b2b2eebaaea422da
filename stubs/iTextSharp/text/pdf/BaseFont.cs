// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
namespace iTextSharp.text.pdf
{
    public static class BaseFont
    {
        public const string IDENTITY_H = "Identity-H";
    }
}
