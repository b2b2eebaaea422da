using System;

namespace Norvatec.Crypto.SoapSec
{
    /// <summary>
    /// The CRYPTOAPI_BLOB structure (CRYPT_INTEGER_BLOB, CRYPT_OBJID_BLOB, CERT_NAME_BLOB, CRYPT_DATA_BLOB...) contains an arbitrary array of bytes.
    /// </summary>
    internal struct CRYPTOAPI_BLOB
    {
        /// <summary>
        /// Count, in bytes, of data.
        /// </summary>
        internal uint cbData;

        /// <summary>
        /// Pointer to the data buffer.
        /// </summary>
        internal IntPtr pbData;
    }
}
