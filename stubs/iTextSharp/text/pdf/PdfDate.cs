// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System;
using System.Text;

namespace iTextSharp.text.pdf
{
    public class PdfDate : PdfString
    {
        public PdfDate(DateTime date)
            : base(Encoding.ASCII.GetBytes(Format(date)))
        {
        }

        private static string Format(DateTime date)
        {
            TimeSpan offset = new DateTimeOffset(date).Offset;
            return "D:" + date.ToString("yyyyMMddHHmmss") + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hh") + "'" + offset.ToString("mm") + "'";
        }
    }
}
