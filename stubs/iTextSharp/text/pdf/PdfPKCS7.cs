// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System;
using System.Collections;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf
{
    /// <summary>A PDF signature: a detached CMS signature over the byte ranges, or for ETSI.RFC3161 a
    /// timestamp token over them.</summary>
    public class PdfPKCS7
    {
        private readonly byte[] _SignedData;
        private readonly SignerInformation _Signer;

        internal PdfPKCS7(byte[] contents, PdfName subFilter, byte[] signedData)
        {
            _SignedData = signedData;
            IsTsp = PdfName.ETSI_RFC3161.Equals(subFilter);
            if (IsTsp)
            {
                TimeStampToken = new TimeStampToken(new CmsSignedData(contents));
                SigningCertificate = FindCertificate(TimeStampToken.GetCertificates("Collection"), TimeStampToken.SignerID);
                SignDate = TimeStampDate = TimeStampToken.TimeStampInfo.GenTime;
                return;
            }

            CmsSignedData cms = new CmsSignedData(new CmsProcessableByteArray(signedData), contents);
            foreach (SignerInformation signer in cms.GetSignerInfos().GetSigners())
            {
                _Signer = signer;
                break;
            }
            SigningCertificate = FindCertificate(cms.GetCertificates("Collection"), _Signer.SignerID);
            Org.BouncyCastle.Asn1.Cms.Attribute signingTime = _Signer.SignedAttributes == null ? null : _Signer.SignedAttributes[CmsAttributes.SigningTime];
            if (signingTime != null)
                SignDate = Time.GetInstance(signingTime.AttrValues[0]).Date.ToLocalTime();
            Org.BouncyCastle.Asn1.Cms.Attribute token = _Signer.UnsignedAttributes == null ? null : _Signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            if (token != null)
            {
                TimeStampToken = new TimeStampToken(new CmsSignedData(token.AttrValues[0].GetEncoded()));
                TimeStampDate = TimeStampToken.TimeStampInfo.GenTime;
            }
        }

        private static X509Certificate FindCertificate(Org.BouncyCastle.X509.Store.IX509Store store, SignerID signerId)
        {
            foreach (X509Certificate cert in store.GetMatches(signerId))
                return cert;
            // A missing signer certificate throws a CmsException in this stub. iTextSharp's
            // PdfPKCS7 throws an ArgumentException saying it can't find the signing certificate
            // with that serial.
            throw new CmsException("Signer certificate not found in the signature");
        }

        public bool IsTsp { get; private set; }

        public X509Certificate SigningCertificate { get; private set; }

        public DateTime SignDate { get; internal set; }

        public TimeStampToken TimeStampToken { get; private set; }

        public DateTime TimeStampDate { get; private set; }

        /// <summary>Checks the digest of the byte ranges and the signature.</summary>
        public bool Verify()
        {
            try
            {
                if (IsTsp)
                {
                    TimeStampToken.Validate(SigningCertificate);
                    return VerifyTimestampImprint();
                }
                return _Signer.Verify(SigningCertificate.GetPublicKey());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Checks that the timestamp covers the signature value (or, for a document timestamp, the byte ranges).</summary>
        public bool VerifyTimestampImprint()
        {
            if (TimeStampToken == null)
                return false;
            TimeStampTokenInfo info = TimeStampToken.TimeStampInfo;
            byte[] digest = DigestUtilities.CalculateDigest(info.MessageImprintAlgOid, IsTsp ? _SignedData : _Signer.GetSignature());
            return Arrays.AreEqual(digest, info.GetMessageImprintDigest());
        }

        public static X509Name GetSubjectFields(X509Certificate cert)
        {
            return new X509Name(cert.SubjectDN);
        }

        public class X509Name
        {
            private readonly Org.BouncyCastle.Asn1.X509.X509Name _Name;

            internal X509Name(Org.BouncyCastle.Asn1.X509.X509Name name)
            {
                _Name = name;
            }

            public string GetField(string name)
            {
                IList values = _Name.GetValueList((Org.BouncyCastle.Asn1.DerObjectIdentifier)Org.BouncyCastle.Asn1.X509.X509Name.DefaultLookup[name.ToLowerInvariant()]);
                return values.Count == 0 ? null : (string)values[0];
            }
        }
    }
}
