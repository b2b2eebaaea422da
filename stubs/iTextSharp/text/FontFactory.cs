// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
// No text is rendered (appearances are blank): no font files are read.
namespace iTextSharp.text
{
    public static class FontFactory
    {
        public static void RegisterDirectories()
        {
        }

        public static Font GetFont(string fontname, string encoding, bool embedded)
        {
            return new Font();
        }
    }
}
