/*
 * Claims files whose lowercased name ends in .eml or .p7m and passes their bytes to
 * VerifySMIMESignature; the string overload ASCII-encodes its input to reach the same byte-array
 * method.
 */
using System;
using System.Text;

namespace Norvatec.Crypto
{
    public partial class EmailVerify : ISigVerify
    {
        public bool CanHandle(string filename)
        {
            String f = filename.ToLower();
            return f.EndsWith(".eml") || f.EndsWith(".p7m");
        }

        public VerifySignatureResponse Verify(byte[] data)
        {
            return VerifySMIMESignature(data);
        }

        public static VerifySignatureResponse VerifySMIMESignature(string data)
        {
            return VerifySMIMESignature(Encoding.ASCII.GetBytes(data));
        }
    }
}
