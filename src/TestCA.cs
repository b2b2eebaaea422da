/*
 * Builds a throwaway certificate authority in memory with BouncyCastle. The constructor makes a
 * 1024-bit RSA key pair and a self-signed X.509 v1 certificate for the given common name, and
 * GenCert issues v3 certificates signed with that key. The CA key pair and certificate are kept in
 * fields and reused by every GenCert call. Every certificate is valid from one hour before to one
 * hour after the moment it is made, in local time.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Math;

namespace Norvatec.Crypto {
    public class TestCA {

        protected X509Certificate _BcCert;
        /// <summary>
        /// Its private half signs every certificate issued by GenCert.
        /// </summary>
        protected AsymmetricCipherKeyPair _kp;
        protected string _Cn;
        protected X509Name _DnX509;

        public TestCA(string Cn) {
            _Cn = Cn;
            _DnX509 = new X509Name("CN=" + Cn);
            // Two-hour window around creation. Example: a CA made at 10:00 is valid 09:00 to
            // 11:00, and a certificate it issues at 10:50 runs to 11:50.
            DateTime issueDate = DateTime.Now - new TimeSpan(1, 0, 0);
            DateTime expiryDate = DateTime.Now + new TimeSpan(1, 0, 0);
            // The serial is a random 120-bit probable prime, so serials differ between instances
            // with high likelihood.
            BigInteger serialNumber = BigInteger.ProbablePrime(120, new Org.BouncyCastle.Security.SecureRandom());

            RsaKeyPairGenerator rsa = new RsaKeyPairGenerator();
            rsa.Init(new KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(new CryptoApiRandomGenerator()), 1024));
            AsymmetricCipherKeyPair kp = rsa.GenerateKeyPair();
            _kp = kp;

            // Issuer and subject are the same name and the certificate is signed with its own key,
            // which makes it self-signed.
            X509V1CertificateGenerator certGen = new X509V1CertificateGenerator();
            certGen.SetSerialNumber(serialNumber);
            certGen.SetIssuerDN(_DnX509);
            certGen.SetNotBefore(issueDate);
            certGen.SetNotAfter(expiryDate);
            certGen.SetSubjectDN(_DnX509);
            certGen.SetPublicKey(kp.Public);
            certGen.SetSignatureAlgorithm("SHA1WithRSA");
            X509Certificate bcCert = certGen.Generate(kp.Private, new Org.BouncyCastle.Security.SecureRandom());
            _BcCert = bcCert;
        }

        public System.Security.Cryptography.X509Certificates.X509Certificate2 Cert {
            get {
                // Re-encodes on each read, so every call returns a new object holding only the
                // public certificate, without the private key.
                return new System.Security.Cryptography.X509Certificates.X509Certificate2(_BcCert.GetEncoded());
            }
        }

        public System.Security.Cryptography.X509Certificates.X509Certificate2 GenCert(string Cn) {
            DateTime issueDate = DateTime.Now - new TimeSpan(1, 0, 0);
            DateTime expiryDate = DateTime.Now + new TimeSpan(1, 0, 0);
            BigInteger serialNumber = BigInteger.ProbablePrime(120, new Org.BouncyCastle.Security.SecureRandom());

            RsaKeyPairGenerator rsa = new RsaKeyPairGenerator();
            rsa.Init(new KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(new CryptoApiRandomGenerator()), 1024));
            AsymmetricCipherKeyPair kp = rsa.GenerateKeyPair();
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            X509Name dnX509 = new X509Name("CN=" + Cn);

            certGen.SetSerialNumber(serialNumber);
            certGen.SetIssuerDN(_BcCert.SubjectDN);
            certGen.SetNotBefore(issueDate);
            certGen.SetNotAfter(expiryDate);
            certGen.SetSubjectDN(dnX509);
            certGen.SetPublicKey(kp.Public);
            certGen.SetSignatureAlgorithm("SHA1WithRsa");
            // The authority key identifier comes from the CA certificate and the subject key
            // identifier from the new public key, linking the issued certificate to its issuer.
            certGen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(_BcCert));
            certGen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(kp.Public));
            // Signed with the CA private key. The new key pair's private half is not kept, so the
            // returned certificate carries no private key.
            System.Security.Cryptography.X509Certificates.X509Certificate2 xcert = new System.Security.Cryptography.X509Certificates.X509Certificate2(certGen.Generate(_kp.Private).GetEncoded());
            return xcert;
        }
    }
}
