// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
namespace iTextSharp.text
{
    public static class Element
    {
        public const int ALIGN_LEFT = 0;
        public const int ALIGN_CENTER = 1;
        public const int ALIGN_RIGHT = 2;
        public const int ALIGN_JUSTIFIED = 3;
        public const int ALIGN_TOP = 4;
        public const int ALIGN_MIDDLE = 5;
        public const int ALIGN_BOTTOM = 6;
        public const int ALIGN_JUSTIFIED_ALL = 8;
    }
}
