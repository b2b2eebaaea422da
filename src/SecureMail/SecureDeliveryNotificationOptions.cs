/*
 * Combinable flags selecting delivery notifications; None is zero, so HasFlag(None) is always
 * true.
 */
using System;

namespace Norvatec.Crypto.SecureMail
{
    [Flags]
    public enum SecureDeliveryNotificationOptions
    {
        None = 0x000000000,
        OnSuccess = 0x00000001,
        OnFailure = 0x00000002,
        Delay = 0x00000004,
        Never = 0x08000000
    }
}
