/*
 * Unpacks PGP test files from the Data folder. Signed and encrypted input needs the signer's
 * public key ring and the recipient's secret key ring, while literal data needs neither. Wrong or
 * missing rings must fail with distinct exception types.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Norvatec.Crypto.Tests
{
    public class PgpTests
    {
        private static byte[] Data(string name)
        {
            return File.ReadAllBytes(Path.Combine("Data", name));
        }

        [Fact]
        public void UnpacksSignedEncryptedAndLiteralData()
        {
            byte[] expected = Encoding.ASCII.GetBytes("Podepsana a sifrovana zprava");
            Assert.Equal(expected, PGPHelper.UnpackData(Data("signed-encrypted.gpg"), Data("signer.pub.gpg"), Data("recipient.sec.gpg"), null));
            Assert.Equal(expected, PGPHelper.UnpackData(Data("literal.gpg"), null, null, null));

            // Using the recipient's public ring instead of the signer's must fail with some
            // ArgumentException subtype, as ThrowsAny allows.
            Assert.ThrowsAny<ArgumentException>(() => PGPHelper.UnpackData(Data("signed-encrypted.gpg"), Data("recipient.pub.gpg"), Data("recipient.sec.gpg"), null));
            // Encrypted input without a secret ring fails on the decryptionKeyRing parameter.
            Assert.Equal("decryptionKeyRing", Assert.Throws<ArgumentNullException>(() => PGPHelper.UnpackData(Data("signed-encrypted.gpg"), null, null, null)).ParamName);
            // Passing a verification ring for unsigned literal data is a structure error, so a
            // supplied ring implies that a signature is expected.
            Assert.Throws<PGPHelper.PgpObjectStructureException>(() => PGPHelper.UnpackData(Data("literal.gpg"), Data("signer.pub.gpg"), null, null));
        }
    }
}
