namespace Norvatec.Crypto.SecureMail
{
    /// <summary>
    /// Email priority
    /// </summary>
    public enum SecureMailPriority
    {
        /// <summary>
        /// Normal
        /// </summary>
        Normal,

        /// <summary>
        /// Low
        /// </summary>
        Low,

        /// <summary>
        /// High.
        /// </summary>
        High
    }
}
