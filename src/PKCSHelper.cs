/*
 * Verifies CMS/PKCS#7 signed data and reports each signer's result as a SignatureInfo rather than
 * throwing. Two parallel verifiers exist: one on BouncyCastle's CmsSignedData for attached and
 * detached signatures, and one on .NET's SignedCms for the indirect-data form. Both walk the
 * signers, read the signing time, treat countersignatures as timestamps and optionally validate
 * certificates through CertValidator at a time chosen from the trusted timestamp, the signing time
 * or the current moment. Only UnpackSignedData turns these results into exceptions, and it returns
 * the embedded content.
 */
using System;
using Org.BouncyCastle.Cms;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using System.Collections;
using System.Security.Cryptography.Pkcs;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Asn1.X509;
using System.Security.Cryptography;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using SignerInfo = System.Security.Cryptography.Pkcs.SignerInfo;

namespace Norvatec.Crypto
{
    public static class PKCSHelper
    {
        /// <summary>
        /// Sets how strictly UnpackSignedData checks: None skips verification, SignatureOnly
        /// requires every signature to verify, and SignatureAndCert also requires each signer
        /// certificate to have state Ok and a trusted issuer.
        /// </summary>
        public enum VerificationMode
        {
            /// <summary>
            /// Do not verify signature or certificates
            /// </summary>
            None = 0,
            /// <summary>
            /// Verify only signature, do not verify certificate chain
            /// </summary>
            SignatureOnly = 1,
            /// <summary>
            /// Verify all certificate chains
            /// </summary>
            SignatureAndCert = 2
        }

        /// <summary>
        /// Matched by OID string against signed attributes in the SignedCms-based verifier.
        /// </summary>
        private const String OID_SIGNING_TIME = "1.2.840.113549.1.9.5";

        public static byte[] UnpackSignedData(byte[] data, VerificationMode mode)
        {
            CmsSignedData cms;
            try
            {
                cms = new CmsSignedData(data);
                // Certificates are validated only for SignatureAndCert; SignatureOnly still checks
                // signatures but leaves CertState unset.
                if (mode != VerificationMode.None)
                {
                    VerifySignatureResponse res = VerifySignedData(cms, mode == VerificationMode.SignatureAndCert);
                    // A message with no signers counts as a failed verification rather than
                    // passing vacuously.
                    if (res.SignatureInfos.Count == 0)
                    {
                        throw new Exception("Selhalo ověření podpisu");
                    }
                    foreach (SignatureInfo si in res.SignatureInfos)
                    {
                        if (!si.SignatureOK)
                        {
                            throw new Exception("Selhalo ověření podpisu");
                        }
                        if (mode == VerificationMode.SignatureAndCert)
                        {
                            if (si.CertState.State != CertValidationState.Ok || !si.CertState.IsIssuedByTrustedAuthority)
                                throw new Exception("Selhalo ověření certifikátu");
                        }
                    }
                }
                return (byte[])cms.SignedContent.GetContent();
            }
            catch (Exception e)
            {
                // Every failure, including the verification failures thrown above and parse
                // errors, is rewrapped with the original as inner exception and its message
                // appended.
                throw new Exception("Podepsaná zpráva nemohla být rozbalena. "+e.Message, e);
            }
        }

        /// <summary>
        /// The content is supplied separately from the signature blob, so this handles detached
        /// signatures; certificates are always validated.
        /// </summary>
        public static VerifySignatureResponse VerifyDetachedSignature(byte[] data, byte[] signature)
        {
            CmsProcessable cmsDocument = new CmsProcessableByteArray(data);
            CmsSignedData cms = new CmsSignedData(cmsDocument, signature);
            return VerifySignedData(cms, true);
        }

        public static VerifySignatureResponse VerifySignedData(byte[] data)
        {
            CmsSignedData cms = new CmsSignedData(data);
            return VerifySignedData(cms, true);
        }

        /// <summary>
        /// Builds one SignatureInfo per signer without throwing for a bad signature, since
        /// verification errors become SignatureOK false. The response is marked signed even when it
        /// holds no signers.
        /// </summary>
        private static VerifySignatureResponse VerifySignedData(CmsSignedData signedData, bool verifyCert)
        {
            VerifySignatureResponse res = new VerifySignatureResponse()
            {
                IsSigned = true
            };

            IX509Store x509Certs = signedData.GetCertificates("Collection");
            SignerInformationStore signers = signedData.GetSignerInfos();
            foreach (SignerInformation signer in signers.GetSigners())
            {
                // The signer's certificate must be embedded in the message; the first certificate
                // matching the signer ID supplies subject, issuer, serial number and public key.
                ArrayList certList = new ArrayList(x509Certs.GetMatches(signer.SignerID));
                X509Certificate certificate = (X509Certificate)certList[0];
                SignatureInfo si = new SignatureInfo()
                {
                    Signer = certificate.SubjectDN.ToString(),
                    Issuer = certificate.IssuerDN.ToString(),
                    CertNumber = VerifyHelper.ToHexString(certificate.SerialNumber.ToByteArray())
                };

                // The signing time is taken only when the attribute holds exactly one value of
                // UTC-time type; any other encoding leaves SignTime empty.
                Org.BouncyCastle.Asn1.Cms.Attribute att = signer.SignedAttributes == null ? null : signer.SignedAttributes[PkcsObjectIdentifiers.Pkcs9AtSigningTime];
                if (att != null && att.AttrValues.Count == 1 && att.AttrValues[0] is DerUtcTime)
                {
                    DerUtcTime time = (DerUtcTime)att.AttrValues[0];
                    si.SignTime = time.ToAdjustedDateTime();
                }

                try
                {
                    si.SignatureOK = signer.Verify(certificate.GetPublicKey());
                }
                catch
                {
                    si.SignatureOK = false;
                }

                //Casova znacka
                SignerInformationStore counters = signer.GetCounterSignatures();
                bool first = true;
                // Countersignatures are treated as timestamps. The state starts OK when any exist,
                // and a failing one turns it to Fail for good, while only the first supplies
                // authority, issuer, time and certificate validation.
                si.QTSState = counters.Count > 0 ? QTimestampState.OK : QTimestampState.NoSign;
                foreach (SignerInformation counter in counters.GetSigners())
                {
                    ArrayList counterCertList = new ArrayList(x509Certs.GetMatches(counter.SignerID));
                    X509Certificate counterCertificate = (X509Certificate)counterCertList[0];
                    try
                    {
                        if (!counter.Verify(counterCertificate.GetPublicKey()))
                        {
                            si.QTSState = QTimestampState.Fail;
                        }
                    }
                    catch
                    {
                        si.QTSState = QTimestampState.Fail;
                    }
                    if (first)
                    {
                        first = false;
                        si.QTSAuthority = counterCertificate.SubjectDN.ToString();
                        si.QTSIssuer = counterCertificate.IssuerDN.ToString();
                        Org.BouncyCastle.Asn1.Cms.Attribute counterAtt = counter.SignedAttributes == null ? null : counter.SignedAttributes[PkcsObjectIdentifiers.Pkcs9AtSigningTime];
                        if (counterAtt != null && counterAtt.AttrValues.Count == 1 && counterAtt.AttrValues[0] is DerUtcTime)
                        {
                            DerUtcTime time = (DerUtcTime)counterAtt.AttrValues[0];
                            si.QTSTime = time.ToAdjustedDateTime();
                        }
                        if (verifyCert)
                        {
                            X509Certificate2 qtssignercert = new X509Certificate2(counterCertificate.GetEncoded());
                            // The timestamp certificate is checked as of the timestamp's own time,
                            // or as of now when that time could not be read.
                            si.QTSCertState = CertValidator.Validate(qtssignercert, si.QTSTime.HasValue ? si.QTSTime.Value : DateTime.Now, true);
                        }
                    }
                }

                if (verifyCert)
                {
                    X509Certificate2 signercert = new X509Certificate2(certificate.GetEncoded());
                    // The signer certificate is validated at the timestamp time only when the
                    // timestamp verified and its certificate validated Ok; otherwise at the
                    // signing time, else now. Example: a good timestamp at 10:00 with signing time
                    // 09:58 validates at 10:00, while a failed one falls back to 09:58. Without a
                    // timestamp time the QTSCertState test is never reached.
                    si.CertState = CertValidator.Validate(signercert, si.QTSTime.HasValue && si.QTSState == QTimestampState.OK && si.QTSCertState.State == CertValidationState.Ok ? si.QTSTime.Value : (si.SignTime.HasValue ? si.SignTime.Value : DateTime.Now), true);
                }
                res.SignatureInfos.Add(si);
            }
            return res;
        }

        private const string OID_spcIndirectDataContext = "1.3.6.1.4.1.311.2.1.4";

        /// <summary>
        /// Checks a signature whose content is a digest of the data rather than the data itself.
        /// The CMS signature is verified first, then the digest inside the content is compared with
        /// a fresh hash of data, and a mismatch marks every signer as failed instead of throwing.
        /// </summary>
        public static VerifySignatureResponse VerifyIndirectSignature(byte[] data, byte[] signature)
        {
            SignedCms signedCms = new SignedCms();
            signedCms.Decode(signature);
            if (signedCms.ContentInfo.ContentType.Value != OID_spcIndirectDataContext)
                throw new ArgumentException("Podpis neobsahuje spcIndirectDataContext", "signature");
            VerifySignatureResponse res = VerifySignedData(signedCms, true);

            // The first two content bytes are skipped; the algorithm identifier and digest are
            // then read at fixed distances from the end of what remains.
            byte[] signatureHash = new byte[signedCms.ContentInfo.Content.Length - 2];
            Array.Copy(signedCms.ContentInfo.Content, 2, signatureHash, 0, signatureHash.Length);
            byte[] hashID, hashValue, dataHash;
            HashAlgorithm hashAlg;
            // The algorithm comes from the first signer's digest algorithm only, and it decides
            // the offsets and hash used below.
            switch (signedCms.SignerInfos[0].DigestAlgorithm.Value)
            {
                case "1.2.840.113549.2.5": //MD5
                    hashValue = new byte[8];
                    // Example for a 34-byte remainder: the 8 identifier bytes come from indexes 6
                    // to 13, and the 16-byte digest later from indexes 18 to 33.
                    Array.Copy(signatureHash, signatureHash.Length - 28, hashValue, 0, 8);
                    hashID = new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x05 };
                    dataHash = new byte[16];
                    hashAlg = MD5.Create();
                    break;
                case "1.3.14.3.2.26": //SHA1
                    hashValue = new byte[5];
                    // Here the 5 identifier bytes start 29 bytes from the end and the 20-byte
                    // digest fills the last 20 bytes.
                    Array.Copy(signatureHash, signatureHash.Length - 29, hashValue, 0, 5);
                    hashID = new byte[] { 0x2b, 0x0e, 0x03, 0x02, 0x1a };
                    dataHash = new byte[20];
                    hashAlg = SHA1.Create();
                    break;
                default:
                    throw new NotImplementedException("Currently only MD5 and SHA1 hash algorithms are supported");
            }
            // The identifier found in the content must equal the expected byte sequence for the
            // signer's digest algorithm, otherwise the call throws.
            if (!VerifyHelper.ArrayEquals(hashValue, hashID))
                throw new Exception("Hash algorithm used for indirect signature doesn't match the hash algorithm of signature");
            Array.Copy(signatureHash, signatureHash.Length - dataHash.Length, dataHash, 0, dataHash.Length);
            byte[] computedHash = hashAlg.ComputeHash(data);

            if (!VerifyHelper.ArrayEquals(dataHash, computedHash))
            {
                foreach (SignatureInfo si in res.SignatureInfos)
                    si.SignatureOK = false;
            }

            return res;
        }

        /// <summary>
        /// Gives the same per-signer report as the BouncyCastle verifier, built from SignedCms;
        /// certificates come from each SignerInfo and the serial number is kept as the string it
        /// already is.
        /// </summary>
        private static VerifySignatureResponse VerifySignedData(SignedCms signedData, bool verifyCert)
        {
            VerifySignatureResponse res = new VerifySignatureResponse()
            {
                IsSigned = true
            };

            foreach (SignerInfo signer in signedData.SignerInfos)
            {
                SignatureInfo si = new SignatureInfo();
                try
                {
                    // CheckSignature(true) verifies the signature only; certificate trust is left
                    // to CertValidator below, and any exception counts as a failed signature.
                    signer.CheckSignature(true);
                    si.SignatureOK = true;
                }
                catch
                {
                    si.SignatureOK = false;
                }
                si.Signer = signer.Certificate.Subject;
                si.Issuer = signer.Certificate.Issuer;
                si.CertNumber = signer.Certificate.SerialNumber;
                // Only the first signing-time attribute is read; a value that cannot be cast
                // leaves SignTime empty and the search still stops.
                foreach (CryptographicAttributeObject atr in signer.SignedAttributes)
                {
                    if (atr.Oid.Value.Equals(OID_SIGNING_TIME))
                    {
                        try
                        {
                            Pkcs9SigningTime signtime = (Pkcs9SigningTime)atr.Values[0];
                            si.SignTime = signtime.SigningTime;
                        }
                        catch { }
                        break;
                    }
                }

                bool first = true;
                // The timestamp rules match the other verifier: OK if any countersignature exists,
                // Fail once any of them throws, and details from the first only.
                si.QTSState = signer.CounterSignerInfos.Count > 0 ? QTimestampState.OK : QTimestampState.NoSign;
                foreach (SignerInfo counter in signer.CounterSignerInfos)
                {
                    try
                    {
                        counter.CheckSignature(true);
                    }
                    catch
                    {
                        si.QTSState = QTimestampState.Fail;
                    }
                    if (first)
                    {
                        first = false;
                        si.QTSAuthority = counter.Certificate.Subject;
                        si.QTSIssuer = counter.Certificate.Issuer;
                        foreach (CryptographicAttributeObject atr in counter.SignedAttributes)
                        {
                            if (atr.Oid.Value.Equals(OID_SIGNING_TIME))
                            {
                                try
                                {
                                    Pkcs9SigningTime signtime = (Pkcs9SigningTime)atr.Values[0];
                                    si.QTSTime = signtime.SigningTime;
                                }
                                catch { }
                                break;
                            }
                        }
                        if (verifyCert)
                        {
                            si.QTSCertState = CertValidator.Validate(counter.Certificate, si.QTSTime.HasValue ? si.QTSTime.Value : DateTime.Now, true);
                        }
                    }
                }
                if (verifyCert)
                {
                    // The validation time is chosen as in the BouncyCastle path: trusted timestamp
                    // time, else signing time, else now.
                    si.CertState = CertValidator.Validate(signer.Certificate, si.QTSTime.HasValue && si.QTSState == QTimestampState.OK && si.QTSCertState.State == CertValidationState.Ok ? si.QTSTime.Value : (si.SignTime.HasValue ? si.SignTime.Value : DateTime.Now), true);
                }
                res.SignatureInfos.Add(si);
            }
            return res;
        }
    }
}
