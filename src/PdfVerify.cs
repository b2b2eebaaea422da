/*
 * Verifies every signature field of a PDF and returns the results ordered by how many bytes each
 * signature covers, largest first. Each signature's byte ranges are checked against the file
 * length before the PKCS#7 result counts. An embedded timestamp token decides the time at which
 * the signer certificate is validated, and timestamp-only signatures carry no signer details.
 * Unreadable files yield an unsigned, invalid-format response, while a password error propagates.
 */
using System;
using iTextSharp.text.pdf;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Asn1.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using Org.BouncyCastle.X509;
using System.Security.Cryptography;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Norvatec.Crypto 
{
    public class PdfVerify : ISigVerify
    {
        public bool CanHandle(string filename)
        {
            String f = filename.ToLower();
            return f.EndsWith(".pdf");
        }

        public VerifySignatureResponse Verify(byte[] data)
        {
            return VerifyPdfSignature(data);
        }

        public static VerifySignatureResponse VerifyPdfSignature(byte[] data)
        {
            PdfReader reader;
            try
            {
                reader = new PdfReader(data);
            }
            catch (BadPasswordException)
            {
                // A password error propagates to the caller; any other load failure is reported as
                // an unsigned response with IsValidFormat false.
                throw;
            }
            catch
            {
                VerifySignatureResponse res1 = new VerifySignatureResponse();
                res1.IsSigned = false;
                res1.IsValidFormat = false;
                return res1;
            }

            AcroFields acroFields = reader.AcroFields;
            ArrayList signatureNames = acroFields.GetSignatureNames();
            VerifySignatureResponse res = new VerifySignatureResponse { IsSigned = signatureNames.Count > 0 };
            for (int nn = 0; nn < signatureNames.Count; nn++)
            {
                string n = (string)signatureNames[nn];
                PdfPKCS7 pkcs7 = acroFields.VerifySignature(n);

                int nSignedArea = 0;
                bool validByteRanges = false;
                try
                {
                    PdfDictionary dictionary = acroFields.GetSignatureDictionary(n);
                    PdfArray byteRange = dictionary.Get(PdfName.BYTERANGE) as PdfArray;
                    // The byte range must hold begin/length pairs; any pair that starts below 0,
                    // has no length or runs past the end of data resets the total to 0 and stops.
                    if (byteRange != null && byteRange.ArrayList.Count > 0 && byteRange.ArrayList.Count % 2 == 0)
                    {
                        for (int i = 0; i < byteRange.ArrayList.Count; i += 2)
                        {
                            int begin = ((PdfNumber)byteRange.ArrayList[i]).IntValue;
                            int area = ((PdfNumber)byteRange.ArrayList[i + 1]).IntValue;
                            if (begin < 0 || area <= 0 || begin + area > data.Length)
                            {
                                nSignedArea = 0;
                                break;
                            }
                            nSignedArea += area;
                        }
                        // Valid ranges mean exactly two pairs, the first starting at offset 0.
                        // Example: [0, 1000, 9000, 500] on a 9500-byte file gives 1500 signed
                        // bytes and passes; an exception while reading leaves this false.
                        validByteRanges = nSignedArea > 0 && byteRange.ArrayList.Count == 4 && ((PdfNumber)byteRange.ArrayList[0]).IntValue == 0;
                    }
                }
                catch { }

                SignatureInfo si = new SignatureInfo();
                si._SignedAreaSize = (uint)nSignedArea;
                si.IsTimestampOnly = pkcs7.IsTsp;
                X509Certificate certificate = pkcs7.SigningCertificate;
                if (!si.IsTimestampOnly)
                {
                    si.SignTime = pkcs7.SignDate;
                    si.Issuer = certificate.IssuerDN.ToString();
                    si.Signer = certificate.SubjectDN.ToString();
                    si.CertNumber = VerifyHelper.ToHexString(certificate.SerialNumber.ToByteArray());
                }
                // Bad byte ranges fail the signature even when the PKCS#7 check alone would pass.
                si.SignatureOK = validByteRanges && pkcs7.Verify();
                X509Certificate2 cert = new X509Certificate2(certificate.GetEncoded());
                if (pkcs7.TimeStampToken != null) //Je pritomna TSA kvalifikovana casova znacka dokumentu
                {
                    // The timestamp date's ticks are reused with the kind set to UTC. Its
                    // certificate is validated only when the token carries a certificate matching
                    // its signer ID, so QTSCertState can stay null.
                    si.QTSTime = new DateTime(pkcs7.TimeStampDate.Ticks, DateTimeKind.Utc);
                    si.QTSState = pkcs7.VerifyTimestampImprint() ? QTimestampState.OK : QTimestampState.Fail;
                    IX509Store certStore = pkcs7.TimeStampToken.GetCertificates("Collection");
                    ArrayList certList = new ArrayList(certStore.GetMatches(pkcs7.TimeStampToken.SignerID));
                    X509Certificate qtsCert = certList.Count > 0 ? (X509Certificate)certList[0] : null;
                    if (qtsCert != null)
                    {
                        X509Certificate2 qtscertnew = new X509Certificate2(qtsCert.GetEncoded());
                        si.QTSCertState = CertValidator.Validate(qtscertnew, si.QTSTime.Value, true);
                    }
                    if (!si.IsTimestampOnly)
                    {
                        // The signer certificate is validated at the timestamp time only when the
                        // imprint matched and the timestamp certificate validated Ok; otherwise
                        // the signature's claimed date is used.
                        bool qtsTrusted = si.QTSState == QTimestampState.OK && si.QTSCertState != null && si.QTSCertState.State == CertValidationState.Ok;
                        si.CertState = CertValidator.Validate(cert, qtsTrusted ? si.QTSTime.Value : si.SignTime.Value, true);
                    }
                    // The authority name prefers the token's TSA field, then the timestamp
                    // certificate subject, and is otherwise null.
                    si.QTSIssuer = pkcs7.TimeStampToken.SignerID.Issuer.ToString();
                    if (pkcs7.TimeStampToken.TimeStampInfo.Tsa != null)
                    {
                        si.QTSAuthority = pkcs7.TimeStampToken.TimeStampInfo.Tsa.Name.ToString();
                    }
                    else if (qtsCert != null && qtsCert.SubjectDN != null)
                    {
                        si.QTSAuthority = qtsCert.SubjectDN.ToString();
                    }
                    else
                    {
                        si.QTSAuthority = null;
                    }
                }
                else
                {
                    // Without a timestamp token the certificate is validated at the claimed
                    // signing date.
                    si.CertState = CertValidator.Validate(cert, si.SignTime.Value, true);
                }
                // Inserts before the first entry with a smaller signed area, keeping the list in
                // descending order with ties placed after earlier entries. Example: existing sizes
                // 1500 and 500 plus a new 1000 give index 1, so 1500, 1000, 500.
                int idx = 0;
                foreach (SignatureInfo s in res.SignatureInfos)
                {
                    if (s._SignedAreaSize < si._SignedAreaSize)
                        break;
                    idx++;
                }
                res.SignatureInfos.Insert(idx, si);
            }
            reader.Close();
            return res;
        }
    }
}
