using System;

namespace Norvatec.Crypto.SoapSec
{
    /// <summary>
    /// The CRYPT_BIT_BLOB structure contains a set of bits represented by an array of bytes.
    /// </summary>
    internal struct CRYPT_BIT_BLOB
    {
        internal uint cbData;
        internal IntPtr pbData;

        /// <summary>
        /// Number of unused bits in the last byte of the array.
        /// </summary>
        internal uint cUnusedBits;
    }
}
