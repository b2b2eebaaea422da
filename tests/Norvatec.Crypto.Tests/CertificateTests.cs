using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Norvatec.Crypto.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void CertStoreHelperFindsCertificateBySerialNumber()
        {
            string serial = TestKeys.Signer.SerialNumber;

            Assert.Equal(TestKeys.Signer.Thumbprint, CertStoreHelper.GetCertFromUserStore(serial).Thumbprint);
            Assert.Equal(TestKeys.Signer.Thumbprint, CertStoreHelper.GetCertFromUserStore(serial.ToLowerInvariant()).Thumbprint);
            Assert.Null(CertStoreHelper.GetCertFromUserStore("0123456789ABCDEF"));
            Assert.Throws<ArgumentNullException>(() => CertStoreHelper.GetCertFromUserStore(null));

            // the test certificates are valid now but issued by no trusted authority
            Assert.DoesNotContain(CertStoreHelper.GetFullyQualifiedCertsFromUserStore(false).Cast<X509Certificate2>(), c => c.Thumbprint == TestKeys.Signer.Thumbprint);
            Assert.NotEmpty(CertStoreHelper.GetRootCACertsFromMachineStore());
        }

        [Fact]
        public void CertValidatorBuildsChainOfTrustedTestCaButNoTrustedAuthority()
        {
            TestCA ca = new TestCA("Norvatec Test CA " + Guid.NewGuid());
            X509Certificate2 cert = ca.GenCert("Test User");
            using (X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                root.Open(OpenFlags.ReadWrite);
                root.Add(ca.Cert);
                try
                {
                    CertValidatorResponse now = CertValidator.Validate(cert, DateTime.Now, true);
                    Assert.Equal(CertValidationState.Ok, now.State);
                    Assert.Equal(2, now.Chain.ChainElements.Count);
                    Assert.Equal(cert.Thumbprint, now.Chain.ChainElements[0].Certificate.Thumbprint);
                    Assert.Equal(ca.Cert.Thumbprint, now.Chain.ChainElements[1].Certificate.Thumbprint);
                    Assert.False(now.IsIssuedByTrustedAuthority);
                    Assert.True(now.RevocationUnknown);

                    CertValidatorResponse later = CertValidator.Validate(cert, DateTime.Now.AddDays(2), false);
                    Assert.Equal(CertValidationState.NotTimeValid, later.State);
                    Assert.False(later.IsIssuedByTrustedAuthority);
                }
                finally
                {
                    root.Remove(ca.Cert);
                }
            }

            CertValidatorResponse self = CertValidator.Validate(new TestCA("Self Signed").Cert, DateTime.Now, false);
            Assert.True(self.SelfIssued);
            Assert.Equal(CertValidationState.UntrustedRoot, self.State);
            Assert.False(self.IsIssuedByTrustedAuthority);
            Assert.Throws<ArgumentNullException>(() => CertValidator.Validate(null, DateTime.Now, false));
        }

        private static byte[] Sign(byte[] content, bool detached)
        {
            SignedCms cms = new SignedCms(new ContentInfo(content), detached);
            CmsSigner signer = new CmsSigner(TestKeys.Signer);
            signer.SignedAttributes.Add(new Pkcs9SigningTime());
            cms.ComputeSignature(signer);
            return cms.Encode();
        }

        [Fact]
        public void PkcsHelperVerifiesAttachedAndDetachedSignatures()
        {
            byte[] content = Encoding.UTF8.GetBytes("Smlouva o dílo");

            VerifySignatureResponse attached = PKCSHelper.VerifySignedData(Sign(content, false));
            VerifySignatureResponse detached = PKCSHelper.VerifyDetachedSignature(content, Sign(content, true));
            foreach (VerifySignatureResponse res in new[] { attached, detached })
            {
                SignatureInfo si = Assert.Single(res.SignatureInfos);
                Assert.True(res.IsSigned);
                Assert.True(si.SignatureOK);
                Assert.Contains("CN=Test Signer", si.Signer);
                Assert.Equal(TestKeys.Signer.SerialNumber, si.CertNumber);
                Assert.InRange(si.SignTime.Value, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
                Assert.Equal(QTimestampState.NoSign, si.QTSState);
                Assert.False(si.CertState.IsIssuedByTrustedAuthority);
            }

            byte[] changed = (byte[])content.Clone();
            changed[0] ^= 1;
            Assert.False(PKCSHelper.VerifyDetachedSignature(changed, Sign(content, true)).SignatureInfos[0].SignatureOK);
        }

        [Fact]
        public void PkcsHelperUnpacksSignedDataByMode()
        {
            byte[] content = Encoding.UTF8.GetBytes("obsah");
            byte[] signed = Sign(content, false);

            Assert.Equal(content, PKCSHelper.UnpackSignedData(signed, PKCSHelper.VerificationMode.None));
            Assert.Equal(content, PKCSHelper.UnpackSignedData(signed, PKCSHelper.VerificationMode.SignatureOnly));
            Exception untrusted = Assert.Throws<Exception>(() => PKCSHelper.UnpackSignedData(signed, PKCSHelper.VerificationMode.SignatureAndCert));
            Assert.Contains("Selhalo ověření certifikátu", untrusted.Message);

            byte[] tampered = (byte[])signed.Clone();
            int at = new ReadOnlySpan<byte>(tampered).IndexOf(content);
            tampered[at] ^= 1;
            Exception bad = Assert.Throws<Exception>(() => PKCSHelper.UnpackSignedData(tampered, PKCSHelper.VerificationMode.SignatureOnly));
            Assert.Contains("Selhalo ověření podpisu", bad.Message);
        }

        [Fact]
        public void AuthenticodeVerifiesSignedPeFile()
        {
            byte[] signed = File.ReadAllBytes("Data/signed.dll");
            AuthenticodePEVerify verifier = new AuthenticodePEVerify();

            VerifySignatureResponse res = verifier.Verify(signed);
            Assert.True(res.IsSigned);
            SignatureInfo si = Assert.Single(res.SignatureInfos);
            Assert.True(si.SignatureOK);
            Assert.Contains("CN=Test Code Signer", si.Signer);

            byte[] changed = (byte[])signed.Clone();
            changed[0x300] ^= 1; // inside the first section
            Assert.False(verifier.Verify(changed).SignatureInfos[0].SignatureOK);

            VerifySignatureResponse unsigned = verifier.Verify(File.ReadAllBytes("Data/unsigned.dll"));
            Assert.False(unsigned.IsSigned);
            Assert.True(unsigned.IsValidFormat);
            Assert.False(verifier.Verify(Encoding.ASCII.GetBytes("no PE file at all, just text ..................................")).IsValidFormat);

            Assert.True(verifier.CanHandle("setup.EXE"));
            Assert.True(verifier.CanHandle("lib.dll"));
            Assert.False(verifier.CanHandle("doc.pdf"));
        }
    }
}
