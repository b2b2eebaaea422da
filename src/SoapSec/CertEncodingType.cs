/*
 * Encoding-type flags: the PKCS_7 values occupy the high word and the rest the low word, so one
 * value can hold both.
 */
using System;

namespace Norvatec.Crypto.SoapSec
{
    [Flags]
    internal enum CertEncodingType
    {
        CRYPT_ASN_ENCODING = 0x00000001,
        CRYPT_NDR_ENCODING = 0x00000002,
        PKCS_7_ASN_ENCODING = 0x00010000,
        PKCS_7_NDR_ENCODING = 0x00020000,
        /// <summary>
        /// Evaluates to 0x00010001; referring to X509_ASN_ENCODING before its declaration is legal
        /// in an enum.
        /// </summary>
        PKCS_7_OR_X509_ASN_ENCODING = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING,
        X509_ASN_ENCODING = 0x00000001,
        X509_NDR_ENCODING = 0x00000002	
    }
}
