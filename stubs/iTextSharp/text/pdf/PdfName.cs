// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System.IO;
using System.Text;

namespace iTextSharp.text.pdf
{
    public class PdfName : PdfObject
    {
        public static readonly PdfName SIGFLAGS = new PdfName("SigFlags");
        public static readonly PdfName ADOBE_PPKLITE = new PdfName("Adobe.PPKLite");
        public static readonly PdfName ETSI_RFC3161 = new PdfName("ETSI.RFC3161");
        public static readonly PdfName TYPE = new PdfName("Type");
        public static readonly PdfName DOCTIMESTAMP = new PdfName("DocTimeStamp");
        public static readonly PdfName ADBE_PKCS7_DETACHED = new PdfName("adbe.pkcs7.detached");
        public static readonly PdfName ETSI_CADES_DETACHED = new PdfName("ETSI.CAdES.detached");
        public static readonly PdfName CONTENTS = new PdfName("Contents");
        public static readonly PdfName OUTPUTINTENTS = new PdfName("OutputIntents");
        public static readonly PdfName OUTPUTINTENT = new PdfName("OutputIntent");
        public static readonly PdfName S = new PdfName("S");
        public static readonly PdfName GTS_PDFA1 = new PdfName("GTS_PDFA1");
        public static readonly PdfName BYTERANGE = new PdfName("ByteRange");

        /// <summary>
        /// Names of any length are accepted in this stub. iTextSharp's public constructor throws an
        /// ArgumentException for a name longer than 127 characters.
        /// </summary>
        public PdfName(string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }

        public override bool Equals(object obj)
        {
            PdfName other = obj as PdfName;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public override string ToString()
        {
            return "/" + Name;
        }

        internal override void ToPdf(Stream os)
        {
            StringBuilder sb = new StringBuilder("/");
            foreach (byte b in Encoding.UTF8.GetBytes(Name))
            {
                if (b < 0x21 || b > 0x7e || "#()<>[]{}/%".IndexOf((char)b) >= 0)
                    sb.Append('#').Append(b.ToString("X2"));
                else
                    sb.Append((char)b);
            }
            Write(os, sb.ToString());
        }
    }
}
