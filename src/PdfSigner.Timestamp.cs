/*
 * Timestamps each signer's signature value in a CMS structure by adding the token as an unsigned
 * attribute, then re-encodes the whole signed data.
 */
using System.Collections;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;

namespace Norvatec.Crypto
{
    public partial class PdfSigner
    {
        /// <summary>
        /// Opatří podpis (CMS) časovou značkou nad hodnotou podpisu - nepodepsaný atribut signatureTimeStampToken.
        /// </summary>
        private byte[] TimestampSignature(byte[] cms)
        {
            CmsSignedData signedData = new CmsSignedData(cms);
            ArrayList signers = new ArrayList();
            foreach (SignerInformation signer in signedData.GetSignerInfos().GetSigners())
            {
                byte[] token = GetPdfTimestamp(signer.GetSignature());
                AttributeTable unsignedAttributes = new AttributeTable(BuildUnauthenticatedAttributes(token));
                // The signer's unsigned attributes are replaced by a table built from this token
                // alone, not merged with any it had.
                signers.Add(SignerInformation.ReplaceUnsignedAttributes(signer, unsignedAttributes));
            }
            return CmsSignedData.ReplaceSigners(signedData, new SignerInformationStore(signers)).GetEncoded();
        }
    }
}
