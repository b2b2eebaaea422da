// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System;
using System.Globalization;
using System.Text;

namespace iTextSharp.text.pdf
{
    public class PdfDate : PdfString
    {
        public PdfDate(DateTime date)
            : base(Encoding.ASCII.GetBytes(Format(date)))
        {
        }

        /// <summary>Reads D:YYYYMMDDHHmmSS with an optional offset (Z, +HH'mm', -HH'mm').</summary>
        internal static DateTime Decode(string date)
        {
            string s = date.StartsWith("D:") ? date.Substring(2) : date;
            DateTime local = DateTime.ParseExact(s.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (s.Length < 17 || s[14] == 'Z')
                return s.Length > 14 ? DateTime.SpecifyKind(local, DateTimeKind.Utc).ToLocalTime() : local;
            TimeSpan offset = new TimeSpan(int.Parse(s.Substring(15, 2)), s.Length >= 20 ? int.Parse(s.Substring(18, 2)) : 0, 0);
            return new DateTimeOffset(local, s[14] == '-' ? -offset : offset).LocalDateTime;
        }

        private static string Format(DateTime date)
        {
            TimeSpan offset = new DateTimeOffset(date).Offset;
            return "D:" + date.ToString("yyyyMMddHHmmss") + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hh") + "'" + offset.ToString("mm") + "'";
        }
    }
}
