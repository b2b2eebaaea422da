/*
 * Tests certificate lookup, chain validation and CMS signature handling against the keys in
 * TestKeys and against CAs generated at run time. Tests that need a trusted chain add a fresh CA
 * to the current user's Root store and remove it in a finally block, so the store is restored even
 * when an assertion throws. The Sign and CounterSigned helpers build encoded CMS blobs in memory,
 * and PKCSHelper then verifies or unpacks them. The Authenticode test reads PE files from a Data
 * folder relative to the working directory, so those files must be copied next to the test
 * binaries.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Cms;
using Xunit;

namespace Norvatec.Crypto.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void CertStoreHelperFindsCertificateBySerialNumber()
        {
            // The TestKeys signer certificate must already be installed in the current user store,
            // because every lookup below is by its serial number.
            string serial = TestKeys.Signer.SerialNumber;

            Assert.Equal(TestKeys.Signer.Thumbprint, CertStoreHelper.GetCertFromUserStore(serial).Thumbprint);
            // The same thumbprint must come back for a lowercased serial, so the lookup has to
            // compare serial numbers without regard to case.
            Assert.Equal(TestKeys.Signer.Thumbprint, CertStoreHelper.GetCertFromUserStore(serial.ToLowerInvariant()).Thumbprint);
            // A serial number that matches nothing yields null rather than an exception, while a
            // null argument is treated as a programming error and throws.
            Assert.Null(CertStoreHelper.GetCertFromUserStore("0123456789ABCDEF"));
            Assert.Throws<ArgumentNullException>(() => CertStoreHelper.GetCertFromUserStore(null));

            // the test certificates are valid now but issued by no trusted authority
            Assert.DoesNotContain(CertStoreHelper.GetFullyQualifiedCertsFromUserStore(false).Cast<X509Certificate2>(), c => c.Thumbprint == TestKeys.Signer.Thumbprint);
            // This passes only if the host machine's Root store holds at least one CA.
            Assert.NotEmpty(CertStoreHelper.GetRootCACertsFromMachineStore());
        }

        [Fact]
        public void CertValidatorBuildsChainOfTrustedTestCaButNoTrustedAuthority()
        {
            // A GUID in the subject keeps each run's CA distinct, so a CA left in the Root store
            // by an aborted earlier run cannot satisfy or spoil this chain.
            TestCA ca = new TestCA("Norvatec Test CA " + Guid.NewGuid());
            X509Certificate2 cert = ca.GenCert("Test User");
            using (X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                // ReadWrite access is required both for Add here and for Remove in the finally
                // block.
                root.Open(OpenFlags.ReadWrite);
                root.Add(ca.Cert);
                try
                {
                    // With the third argument true, the test expects RevocationUnknown, since the
                    // generated CA publishes no revocation data.
                    CertValidatorResponse now = CertValidator.Validate(cert, DateTime.Now, true);
                    Assert.Equal(CertValidationState.Ok, now.State);
                    // The chain runs leaf first: index 0 is the end-entity certificate and index 1
                    // is the CA that was just trusted.
                    Assert.Equal(2, now.Chain.ChainElements.Count);
                    Assert.Equal(cert.Thumbprint, now.Chain.ChainElements[0].Certificate.Thumbprint);
                    Assert.Equal(ca.Cert.Thumbprint, now.Chain.ChainElements[1].Certificate.Thumbprint);
                    // A chain that ends in a CA added to the user Root store still reports Ok, yet
                    // IsIssuedByTrustedAuthority stays false, so that flag needs more than a
                    // trusted root.
                    Assert.False(now.IsIssuedByTrustedAuthority);
                    Assert.True(now.RevocationUnknown);

                    // Checking two days ahead expects NotTimeValid, so the test depends on GenCert
                    // issuing certificates that expire less than two days from now.
                    CertValidatorResponse later = CertValidator.Validate(cert, DateTime.Now.AddDays(2), false);
                    Assert.Equal(CertValidationState.NotTimeValid, later.State);
                    Assert.False(later.IsIssuedByTrustedAuthority);
                }
                finally
                {
                    // Removal runs even when an assertion fails, so no test CA stays trusted on
                    // the machine.
                    root.Remove(ca.Cert);
                }
            }

            // A self-signed certificate that is not in any store counts as self-issued and is
            // rejected with UntrustedRoot, not with a generic failure.
            CertValidatorResponse self = CertValidator.Validate(new TestCA("Self Signed").Cert, DateTime.Now, false);
            Assert.True(self.SelfIssued);
            Assert.Equal(CertValidationState.UntrustedRoot, self.State);
            Assert.False(self.IsIssuedByTrustedAuthority);
            Assert.Throws<ArgumentNullException>(() => CertValidator.Validate(null, DateTime.Now, false));
        }

        /// <summary>
        /// Adds a signing-time signed attribute so the verifier has a SignTime to report; with
        /// detached true the content is left out of the encoding and must be passed to the verifier
        /// separately.
        /// </summary>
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
            // The non-ASCII text makes the UTF-8 bytes differ from a one-byte-per-character
            // encoding, so any encoding mismatch in the verifier would break the signature.
            byte[] content = Encoding.UTF8.GetBytes("Smlouva o dílo");

            VerifySignatureResponse attached = PKCSHelper.VerifySignedData(Sign(content, false));
            VerifySignatureResponse detached = PKCSHelper.VerifyDetachedSignature(content, Sign(content, true));
            // The attached and detached forms must produce identical per-signer results.
            foreach (VerifySignatureResponse res in new[] { attached, detached })
            {
                SignatureInfo si = Assert.Single(res.SignatureInfos);
                Assert.True(res.IsSigned);
                Assert.True(si.SignatureOK);
                Assert.Contains("CN=Test Signer", si.Signer);
                Assert.Equal(TestKeys.Signer.SerialNumber, si.CertNumber);
                // SignTime is compared with UTC here, because Pkcs9SigningTime records the current
                // time in UTC.
                Assert.InRange(si.SignTime.Value, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
                // No countersignature is present, so the timestamp state is NoSign.
                Assert.Equal(QTimestampState.NoSign, si.QTSState);
                Assert.False(si.CertState.IsIssuedByTrustedAuthority);
            }

            byte[] changed = (byte[])content.Clone();
            // Flipping the lowest bit of the first byte alters the content; the failure is
            // expected in SignatureOK, not as an exception.
            changed[0] ^= 1;
            Assert.False(PKCSHelper.VerifyDetachedSignature(changed, Sign(content, true)).SignatureInfos[0].SignatureOK);

            // a signature without signed attributes
            SignedCms plain = new SignedCms(new ContentInfo(content));
            // With no signed attributes, nothing records a signing time, so SignTime must be null
            // while the signature still verifies.
            plain.ComputeSignature(new CmsSigner(TestKeys.Signer));
            SignatureInfo plainInfo = Assert.Single(PKCSHelper.VerifySignedData(plain.Encode()).SignatureInfos);
            Assert.True(plainInfo.SignatureOK);
            Assert.Null(plainInfo.SignTime);
        }

        /// <summary>
        /// Issues a leaf certificate with a new 2048-bit RSA key, signed by ca, valid from
        /// notBefore until the CA's own NotAfter, with a 16-byte random serial taken from a GUID.
        /// CertificateRequest.Create refuses a validity that falls outside the issuer's, so
        /// notBefore must not come before ca.NotBefore. CopyWithPrivateKey attaches the key so the
        /// certificate can sign.
        /// </summary>
        private static X509Certificate2 Issue(X509Certificate2 ca, string subject, DateTime notBefore)
        {
            RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.Create(ca, notBefore, ca.NotAfter, Guid.NewGuid().ToByteArray()).CopyWithPrivateKey(key);
        }

        /// <summary>
        /// Signs content with signer at the current time, then countersigns the first SignerInfo
        /// with counterSigner, which carries the given counterTime. The countersignature covers the
        /// signer's signature value, so it can only be computed after ComputeSignature has run.
        /// </summary>
        private static byte[] CounterSigned(ContentInfo content, X509Certificate2 signer, X509Certificate2 counterSigner, DateTime counterTime)
        {
            SignedCms cms = new SignedCms(content);
            // The digest algorithm is set explicitly by OID instead of relying on the CmsSigner
            // default.
            CmsSigner cmsSigner = new CmsSigner(signer) { DigestAlgorithm = new Oid("1.3.14.3.2.26") };
            cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime());
            cms.ComputeSignature(cmsSigner);
            CmsSigner counter = new CmsSigner(counterSigner);
            // An explicit time lets the countersignature claim a moment long before the signer's
            // certificate existed.
            counter.SignedAttributes.Add(new Pkcs9SigningTime(counterTime));
            cms.SignerInfos[0].ComputeCounterSignature(counter);
            return cms.Encode();
        }

        [Fact]
        public void PkcsHelperValidatesSignerAtCounterSignatureTimeOnlyWhenCounterSignerIsValid()
        {
            // Worked timeline: the CA and the counter signer are valid from 1999-01-01, the signer
            // only from one hour ago, so at 2000-01-01 only the signer is outside its validity.
            DateTime past = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            CertificateRequest caRequest = new CertificateRequest("CN=Counter Test CA " + Guid.NewGuid(), RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The basic-constraints extension is marked as a CA and is critical, so certificates
            // issued from it can chain.
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            X509Certificate2 ca = caRequest.CreateSelfSigned(past.AddYears(-1), DateTime.Now.AddDays(1));
            X509Certificate2 signer = Issue(ca, "CN=Signer", DateTime.Now.AddHours(-1));
            X509Certificate2 counterSigner = Issue(ca, "CN=Counter Signer", past.AddYears(-1));
            X509Certificate2 untrusted = new CertificateRequest("CN=Untrusted Counter Signer", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(past.AddYears(-1), DateTime.Now.AddDays(1));
            byte[] content = Encoding.UTF8.GetBytes("obsah");
            // an Authenticode indirect data content: a DigestInfo with the SHA1 hash of the data
            byte[] digestInfo = Convert.FromHexString("301F300906052B0E03021A05000414").Concat(SHA1.HashData(content)).ToArray();
            using (X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                root.Open(OpenFlags.ReadWrite);
                root.Add(ca);
                try
                {
                    // The counter signer chains to the trusted CA, giving QTSCertState Ok. The
                    // signer is then judged at the countersignature time of 2000, before its
                    // NotBefore, so CertState is NotTimeValid.
                    SignatureInfo trusted = PKCSHelper.VerifySignedData(CounterSigned(new ContentInfo(content), signer, counterSigner, past)).SignatureInfos[0];
                    Assert.Equal(QTimestampState.OK, trusted.QTSState);
                    Assert.Equal(CertValidationState.Ok, trusted.QTSCertState.State);
                    Assert.Equal(CertValidationState.NotTimeValid, trusted.CertState.State);

                    // The self-signed counter signer is untrusted, so the countersignature time is
                    // ignored and the signer is judged now, when it is valid, giving Ok.
                    SignatureInfo notTrusted = PKCSHelper.VerifySignedData(CounterSigned(new ContentInfo(content), signer, untrusted, past)).SignatureInfos[0];
                    Assert.Equal(QTimestampState.OK, notTrusted.QTSState);
                    Assert.Equal(CertValidationState.UntrustedRoot, notTrusted.QTSCertState.State);
                    Assert.Equal(CertValidationState.Ok, notTrusted.CertState.State);

                    // Here the signed content is a DigestInfo rather than the data itself.
                    // VerifyIndirectSignature gets the raw content separately, and the untrusted
                    // counter signer must lead to the same fallback to validation at the current
                    // time.
                    byte[] indirect = CounterSigned(new ContentInfo(new Oid("1.3.6.1.4.1.311.2.1.4"), digestInfo), signer, untrusted, past);
                    SignatureInfo authenticode = PKCSHelper.VerifyIndirectSignature(content, indirect).SignatureInfos[0];
                    Assert.True(authenticode.SignatureOK);
                    Assert.Equal(CertValidationState.UntrustedRoot, authenticode.QTSCertState.State);
                    Assert.Equal(CertValidationState.Ok, authenticode.CertState.State);
                }
                finally
                {
                    root.Remove(ca);
                }
            }
        }

        [Fact]
        public void PkcsHelperUnpacksSignedDataByMode()
        {
            byte[] content = Encoding.UTF8.GetBytes("obsah");
            byte[] signed = Sign(content, false);

            // None and SignatureOnly both return the content, because the signature itself is
            // intact. SignatureAndCert fails because the TestKeys signer does not chain to a
            // trusted authority, and the failure comes as a plain Exception whose message is
            // checked.
            Assert.Equal(content, PKCSHelper.UnpackSignedData(signed, PKCSHelper.VerificationMode.None));
            Assert.Equal(content, PKCSHelper.UnpackSignedData(signed, PKCSHelper.VerificationMode.SignatureOnly));
            Exception untrusted = Assert.Throws<Exception>(() => PKCSHelper.UnpackSignedData(signed, PKCSHelper.VerificationMode.SignatureAndCert));
            Assert.Contains("Selhalo ověření certifikátu", untrusted.Message);

            byte[] tampered = (byte[])signed.Clone();
            // Finds the content bytes inside the encoded CMS and flips one bit there. The ASN.1
            // structure still parses, so only the signature check can fail.
            int at = new ReadOnlySpan<byte>(tampered).IndexOf(content);
            tampered[at] ^= 1;
            Exception bad = Assert.Throws<Exception>(() => PKCSHelper.UnpackSignedData(tampered, PKCSHelper.VerificationMode.SignatureOnly));
            Assert.Contains("Selhalo ověření podpisu", bad.Message);

            // The BouncyCastle generator has no signers, so this is signed-data that encapsulates
            // the content but holds no SignerInfo. None still unpacks it, while SignatureOnly
            // treats zero signers as a failed signature.
            byte[] noSigner = new CmsSignedDataGenerator().Generate(new CmsProcessableByteArray(content), true).GetEncoded();
            Assert.Equal(content, PKCSHelper.UnpackSignedData(noSigner, PKCSHelper.VerificationMode.None));
            Assert.Contains("Selhalo ověření podpisu", Assert.Throws<Exception>(() => PKCSHelper.UnpackSignedData(noSigner, PKCSHelper.VerificationMode.SignatureOnly)).Message);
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
            // The test flips a single bit at a fixed offset, which works only while the hashed
            // data in the Data/signed.dll test file covers that offset.
            changed[0x300] ^= 1; // inside the first section
            Assert.False(verifier.Verify(changed).SignatureInfos[0].SignatureOK);

            VerifySignatureResponse unsigned = verifier.Verify(File.ReadAllBytes("Data/unsigned.dll"));
            Assert.False(unsigned.IsSigned);
            Assert.True(unsigned.IsValidFormat);
            // Input that is not a PE file is reported through IsValidFormat rather than thrown.
            Assert.False(verifier.Verify(Encoding.ASCII.GetBytes("no PE file at all, just text ..................................")).IsValidFormat);

            // The extension match ignores case, as the uppercase EXE shows.
            Assert.True(verifier.CanHandle("setup.EXE"));
            Assert.True(verifier.CanHandle("lib.dll"));
            Assert.False(verifier.CanHandle("doc.pdf"));
        }
    }
}
