using System.Runtime.InteropServices;

namespace Norvatec.Crypto.SoapSec
{
    /// <summary>
    /// The CERT_EXTENSION structure specifies a certificate, certificate revocation list (CRL), or a certificate trust list (CTL) extension.
    /// </summary>
    internal struct CERT_EXTENSION
    {
        /// <summary>
        /// Null-terminated string that contains the extension's object identifier (OID).
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        internal string      pszObjId;

        /// <summary>
        /// If TRUE, the extension is marked critical. The verifying application must reject any object if it determines that the extension is critical but it does not recognize the extension.
        /// If FALSE, the extension is not critical. In this case, if the verifying application does not recognize the extension, it can simply ignore the extension.
        /// </summary>
        internal bool fCritical;

        /// <summary>
        /// CRYPT_OBJID_BLOB structure that contains the extension. The cbData member contains the number of bytes in the extension, and pbData points to the array of bytes that represents the extension.
        /// </summary>
        internal CRYPTOAPI_BLOB Value;
    }
}
