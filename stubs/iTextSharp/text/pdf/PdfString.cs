// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace iTextSharp.text.pdf
{
    public class PdfString : PdfObject
    {
        private readonly byte[] _Bytes;
        private bool _HexWriting;

        public PdfString(byte[] bytes)
        {
            _Bytes = bytes;
        }

        /// <summary>Text string: PDFDocEncoding for ASCII text, else UTF-16BE with a byte order mark.</summary>
        internal PdfString(string text)
        {
            _Bytes = text.All(c => c < 0x80) ? Encoding.ASCII.GetBytes(text) : new byte[] { 0xfe, 0xff }.Concat(Encoding.BigEndianUnicode.GetBytes(text)).ToArray();
        }

        public PdfString SetHexWriting(bool hexWriting)
        {
            _HexWriting = hexWriting;
            return this;
        }

        internal byte[] GetBytes()
        {
            return _Bytes;
        }

        internal string ToUnicodeString()
        {
            if (_Bytes.Length >= 2 && _Bytes[0] == 0xfe && _Bytes[1] == 0xff)
                return Encoding.BigEndianUnicode.GetString(_Bytes, 2, _Bytes.Length - 2);
            return Encoding.Latin1.GetString(_Bytes);
        }

        internal override void ToPdf(Stream os)
        {
            if (_HexWriting)
            {
                Write(os, "<" + Convert.ToHexString(_Bytes) + ">");
                return;
            }
            StringBuilder sb = new StringBuilder("(");
            foreach (byte b in _Bytes)
            {
                if (b == '(' || b == ')' || b == '\\')
                    sb.Append('\\').Append((char)b);
                else if (b < 0x20 || b > 0x7e)
                    sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
                else
                    sb.Append((char)b);
            }
            Write(os, sb.Append(')').ToString());
        }
    }
}
