// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
namespace iTextSharp.text
{
    public class Rectangle
    {
        public Rectangle(float llx, float lly, float urx, float ury)
        {
            Left = llx;
            Bottom = lly;
            Right = urx;
            Top = ury;
        }

        public float Left { get; private set; }
        public float Bottom { get; private set; }
        public float Right { get; private set; }
        public float Top { get; private set; }

        public float Height
        {
            get { return Top - Bottom; }
        }
    }
}
