// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
// No text is rendered (appearances are blank), so a font holds nothing.
namespace iTextSharp.text
{
    public class Font
    {
        internal Font()
        {
        }
    }
}
