using System;

namespace Norvatec.Crypto.SoapSec
{
    /// <summary>
    /// Defines which headers the signature should cover.
    /// </summary>
    [Flags]
    public enum SignatureIncludeOptions
    {
        None       = 0x00,

        /// <summary>
        /// WSA Action header.
        /// </summary>
        Action     = 0x01,

        /// <summary>
        /// WSA From header.
        /// </summary>
        From       = 0x04,

        /// <summary>
        /// WSA MessageId Header.
        /// </summary>
        MessageId  = 0x08,

        /// <summary>
        /// WSA ReplyTo header.
        /// </summary>
        ReplyTo    = 0x40,

        /// <summary>
        /// WSA To header.
        /// </summary>
        To         = 0x80,

        /// <summary>
        /// All WSA addressing headers(Action, From, MessageId, ReplyTo, To).
        /// </summary>
        Addressing = 0xFF,

        /// <summary>
        /// WSU Timestamp.
        /// </summary>
        Timestamp  = 0x300,
    }
}
