/*
 * Reads certificates from the X509 certificate stores and defines the result types that verifiers
 * fill in. Each lookup opens a store read-only, copies or scans its certificates and closes it
 * again. GetFullyQualifiedCertsFromUserStore lists the current user's personal store and keeps a
 * certificate only if CertValidator reports it Ok and issued by a trusted authority at the present
 * time. VerifySignatureResponse and SignatureInfo are plain holders that the example program
 * prints.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Norvatec.Crypto
{
    public class CertStoreHelper
    {
        public static X509Certificate2 GetCertFromMachineStore(string certSN)
        {
            return GetCertFromStore(certSN, new X509Store(StoreName.My, StoreLocation.LocalMachine));
        }

        public static X509Certificate2 GetCertFromUserStore(string certSN)
        {
            return GetCertFromStore(certSN, new X509Store(StoreName.My, StoreLocation.CurrentUser));
        }

        public static X509Certificate2 GetCertFromStore(string certSN, X509Store store)
        {
            if (certSN==null)
            {
                throw new ArgumentNullException("certSN");
            }

            // The match below is an exact string comparison against X509Certificate2.SerialNumber,
            // which is upper-case hex, so the argument is upper-cased first. A serial written with
            // spaces or colons still matches nothing.
            certSN = certSN.ToUpper(System.Globalization.CultureInfo.InvariantCulture);

            X509Certificate2 cert = null;
            try
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certs = store.Certificates;
                foreach (var c in certs)
                    if (c.SerialNumber == certSN)
                    {
                        cert = c;
                        break;
                    }

                store.Close();
            }
            catch (Exception ex)
            {
                // Any failure inside the try, including one while scanning, is rethrown with the
                // original as the inner exception.
                throw new Exception("Couldn't open store", ex);
            }
            // Null when no certificate has that serial; with several matches, the first in store
            // order is returned.
            return cert;
        }

        public static List<X509Certificate2> GetRootCACertsFromMachineStore()
        {
            return GetCertsFromStore(new X509Store(StoreName.Root, StoreLocation.LocalMachine));
        }

        public static List<X509Certificate2> GetCertsFromStore(X509Store store)
        {
            List<X509Certificate2> list = new List<X509Certificate2>();
            try
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certs = store.Certificates;
                foreach (var c in certs)
                    list.Add(c);

                store.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("Couldn't open store", ex);
            }
            return list;
        }

        public static X509Certificate2Collection GetFullyQualifiedCertsFromUserStore(bool checkCrl)
        {
            List<X509Certificate2> list = GetCertsFromStore(new X509Store(StoreName.My, StoreLocation.CurrentUser));
            X509Certificate2Collection valid_certs = new X509Certificate2Collection();
            foreach (var cert in list)
            {
                // Validity is judged at DateTime.Now on the local clock, and checkCrl is passed
                // straight through.
                CertValidatorResponse resp = CertValidator.Validate(cert, DateTime.Now, checkCrl);
                if (resp.State == CertValidationState.Ok && resp.IsIssuedByTrustedAuthority)
                {
                    valid_certs.Add(cert);
                }
            }
            return valid_certs;
        }
    }

    public class VerifySignatureResponse
    {
        public bool IsSigned;
        /// <summary>
        /// Starts true, so a verifier only has to clear it when parsing fails; IsSigned starts
        /// false.
        /// </summary>
        public bool IsValidFormat = true;
        public List<SignatureInfo> SignatureInfos = new List<SignatureInfo>();
    }

    public class SignatureInfo
    {
        public bool SignatureOK;
        public bool IsTimestampOnly;

        public CertValidatorResponse CertState;

        public string Signer;
        public string Issuer;
        public string CertNumber;
        public DateTime? SignTime;

        public QTimestampState QTSState;
        public DateTime? QTSTime;
        public string QTSAuthority;
        public string QTSIssuer;
        public CertValidatorResponse QTSCertState;
        internal uint _SignedAreaSize;
    }
}
