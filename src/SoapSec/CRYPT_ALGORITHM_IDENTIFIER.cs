using System.Runtime.InteropServices;

namespace Norvatec.Crypto.SoapSec
{
    /// <summary>
    /// The CRYPT_ALGORITHM_IDENTIFIER structure specifies an algorithm.
    /// </summary>
    internal struct CRYPT_ALGORITHM_IDENTIFIER
    {
        /// <summary>
        /// OID of the algorithm.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        internal string         pszObjId;
        /// <summary>
        /// BLOB that contains any associated parameters for the algorithm. Note: The structure of these parameters depends on the algorithm.
        /// </summary>
        internal CRYPTOAPI_BLOB Parameters;
    }
}
