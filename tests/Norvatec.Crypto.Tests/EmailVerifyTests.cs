/*
 * Builds S/MIME messages in memory in three forms: multipart/signed with a detached signature,
 * opaque application/pkcs7-mime, and raw CMS bytes. Each form must verify with exactly one valid
 * signer, a changed body must fail, and a plain unsigned mail must count as a valid format without
 * a signature.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Text;
using Xunit;

namespace Norvatec.Crypto.Tests
{
    public class EmailVerifyTests
    {
        private const string Part = "Content-Type: text/plain; charset=utf-8\r\n\r\nDobry den,\r\nv priloze zasilam smlouvu.\r\n";

        /// <summary>
        /// Latin1 maps each character to one byte; Part is plain ASCII, so the signed bytes equal
        /// the text placed in the mail.
        /// </summary>
        private static byte[] Sign(string content, bool detached)
        {
            SignedCms cms = new SignedCms(new ContentInfo(Encoding.Latin1.GetBytes(content)), detached);
            CmsSigner signer = new CmsSigner(TestKeys.Signer);
            signer.SignedAttributes.Add(new Pkcs9SigningTime());
            cms.ComputeSignature(signer);
            return cms.Encode();
        }

        /// <summary>
        /// signedPart is what gets signed and part is what goes into the mail. Passing two
        /// different strings produces a mail whose body no longer matches its signature.
        /// </summary>
        private static string SignedMail(string signedPart, string part)
        {
            return "From: signer@example.test\r\nSubject: Smlouva\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/signed; protocol=\"application/pkcs7-signature\";\r\n\tmicalg=sha-256; boundary=\"----=_Part_1\"\r\n\r\n" +
                "This is an S/MIME signed message\r\n------=_Part_1\r\n" + part + "\r\n------=_Part_1\r\n" +
                "Content-Type: application/pkcs7-signature; name=smime.p7s\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
                Convert.ToBase64String(Sign(signedPart, true), Base64FormattingOptions.InsertLineBreaks) + "\r\n------=_Part_1--\r\n";
        }

        [Fact]
        public void VerifiesSignedMailAndP7m()
        {
            EmailVerify verifier = new EmailVerify();
            string opaque = "MIME-Version: 1.0\r\nContent-Type: application/pkcs7-mime; smime-type=signed-data; name=smime.p7m\r\n" +
                "Content-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Sign(Part, false), Base64FormattingOptions.InsertLineBreaks) + "\r\n";

            // The same signature must verify whether it arrives as a multipart/signed mail, as raw
            // CMS bytes through the instance Verify, or as an opaque base64 p7m.
            foreach (VerifySignatureResponse res in new[] {
                EmailVerify.VerifySMIMESignature(SignedMail(Part, Part)),
                verifier.Verify(Sign(Part, false)),
                EmailVerify.VerifySMIMESignature(opaque) })
            {
                Assert.True(res.IsSigned);
                SignatureInfo si = Assert.Single(res.SignatureInfos);
                Assert.True(si.SignatureOK);
                Assert.Contains("CN=Test Signer", si.Signer);
            }

            // Only the visible part is altered, so the mismatch is reported through SignatureOK
            // rather than an exception.
            string changed = SignedMail(Part, Part.Replace("smlouvu", "fakturu"));
            Assert.False(EmailVerify.VerifySMIMESignature(changed).SignatureInfos[0].SignatureOK);

            VerifySignatureResponse unsigned = EmailVerify.VerifySMIMESignature("From: a@example.test\r\nSubject: Ahoj\r\n\r\nText\r\n");
            Assert.False(unsigned.IsSigned);
            Assert.True(unsigned.IsValidFormat);

            // Extensions are compared without regard to case, and both the .eml and .p7m
            // extensions are accepted.
            Assert.True(verifier.CanHandle("Zprava.EML"));
            Assert.True(verifier.CanHandle("smime.p7m"));
            Assert.False(verifier.CanHandle("smime.pdf"));
        }
    }
}
