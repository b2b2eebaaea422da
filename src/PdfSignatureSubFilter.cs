/*
 * Names the subfilter kinds a PDF signature can carry.
 */
namespace Norvatec.Crypto
{
    public enum PdfSignatureSubFilter
    {
        ADBE_PKCS7_DETACHED,
        ETSI_CADES_DETACHED,
        ETSI_RFC3161
    }
}
