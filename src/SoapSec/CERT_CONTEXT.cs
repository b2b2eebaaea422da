using System;

namespace Norvatec.Crypto.SoapSec
{
    /// <summary>
    /// The CERT_CONTEXT structure contains both the encoded and decoded representations of a certificate.
    /// </summary>
    internal struct CERT_CONTEXT
    {
        internal CertEncodingType dwCertEncodingType;
        internal IntPtr pbCertEncoded;
        internal uint cbCertEncoded;

        /// <summary>
        /// Pointer to the CERT_INFO structure that contains the certificate information.
        /// </summary>
        internal IntPtr pCertInfo;
        internal IntPtr hCertStore;
    }
}
