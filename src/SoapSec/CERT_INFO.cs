using System;
using System.Runtime.InteropServices.ComTypes;

namespace Norvatec.Crypto.SoapSec
{
    /// <summary>
    /// The CERT_INFO structure contains the information of a certificate.
    /// </summary>
    internal struct CERT_INFO
    {
        internal uint dwVersion;
        internal CRYPTOAPI_BLOB SerialNumber;
        internal CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
        internal CRYPTOAPI_BLOB Issuer;
        internal FILETIME NotBefore;
        internal FILETIME NotAfter;
        internal CRYPTOAPI_BLOB Subject;
        internal CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
        internal CRYPT_BIT_BLOB IssuerUniqueId;
        internal CRYPT_BIT_BLOB SubjectUniqueId;

        /// <summary>
        /// Number of elements in the rgExtension array.
        /// </summary>
        internal uint cExtension;

        /// <summary>
        /// Pointer to an array of CERT_EXTENSION structures.
        /// </summary>
        internal IntPtr rgExtension;
    }
}
