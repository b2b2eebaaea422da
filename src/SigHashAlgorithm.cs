/*
 * Lists the four SHA variants selectable as the hash.
 */
namespace Norvatec.Crypto
{
    public enum SigHashAlgorithm
    {
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }
}
