/*
 * Verifier contract: claim a file by its name, then verify its bytes.
 */
namespace Norvatec.Crypto
{
    public interface ISigVerify
    {
        bool CanHandle(string filename);

        VerifySignatureResponse Verify(byte[] data);
    }
}
