// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System;
using System.Globalization;
using System.IO;

namespace iTextSharp.text.pdf
{
    public class PdfNumber : PdfObject
    {
        private readonly double _Value;

        internal PdfNumber(double value)
        {
            _Value = value;
        }

        public int IntValue
        {
            get { return (int)_Value; }
        }

        internal float FloatValue
        {
            get { return (float)_Value; }
        }

        internal override void ToPdf(Stream os)
        {
            Write(os, _Value == Math.Floor(_Value) ? ((long)_Value).ToString(CultureInfo.InvariantCulture) : _Value.ToString("0.#####", CultureInfo.InvariantCulture));
        }
    }
}
