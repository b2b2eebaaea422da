namespace Norvatec.Crypto.SoapSec
{
    /// <summary>
    /// The CERT_PUBLIC_KEY_INFO structure contains a public key and its algorithm.
    /// </summary>
    internal struct CERT_PUBLIC_KEY_INFO
    {
        internal CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        internal CRYPT_BIT_BLOB PublicKey;
    }
}
