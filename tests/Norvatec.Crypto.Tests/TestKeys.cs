/*
 * Creates two self-signed RSA certificates with private keys and adds them to the current user's
 * personal store, where signing tests can find them. The static fields are initialized once per
 * process, and each one goes through Install.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Norvatec.Crypto.Tests
{
    /// <summary>Signing certificates with their private keys in CurrentUser\My, made once for the test run.</summary>
    internal static class TestKeys
    {
        internal static readonly X509Certificate2 Signer = Install("CN=Test Signer, O=Norvatec Tests, C=CZ");
        internal static readonly X509Certificate2 SecondSigner = Install("CN=Second Signer, O=Norvatec Tests, C=CZ");

        private static X509Certificate2 Install(string subject)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Validity starts an hour back so that a small clock difference cannot make the
                // certificate not yet valid when it is checked.
                X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddDays(1));
                X509Certificate2 cert = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // Removes certificates with the same subject left by earlier runs, expired
                    // ones included because validOnly is false, so the store keeps one certificate
                    // per subject.
                    store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, cert.Subject, false));
                    store.Add(cert);
                }
                return cert;
            }
        }
    }
}
