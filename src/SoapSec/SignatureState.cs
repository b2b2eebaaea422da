/*
 * Three-way outcome of a check: none, valid or invalid.
 */
namespace Norvatec.Crypto.SoapSec
{
    public enum SignatureState
    {
        None,
        Valid,
        Invalid
    }
}
