namespace Norvatec.Crypto.SecureMail
{
    /// <summary>
    /// Defines content transfer encoding options.
    /// </summary>
    internal enum SecureTransferEncoding
    {
        /// <summary>
        /// Quoted-Printable.
        /// </summary>
        QuotedPrintable,

        /// <summary>
        /// Base64.
        /// </summary>
        Base64,

        /// <summary>
        /// 7bit.
        /// </summary>
        SevenBit
    }
}
