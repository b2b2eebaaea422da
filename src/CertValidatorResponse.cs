/*
 * Plain result holder filled by CertValidator.Validate, keeping the built chain for inspection.
 */
namespace Norvatec.Crypto
{
    public class CertValidatorResponse
    {
        public CertValidationState State;
        public bool BuildOk;
        public bool SelfIssued;
        public bool RevocationChecked;
        public bool RevocationUnknown;
        public bool IsIssuedByTrustedAuthority;
        public bool IsTrustedTimestampAuthority;

        public CertValidator.IX509Chain Chain;

        /// <summary>
        /// Reads Chain.ChainElements.Count, so Chain must be set; Validate always assigns it before
        /// returning.
        /// </summary>
        public override string ToString()
        {
            return "State: " + this.State + " | SelfIssued: " + this.SelfIssued + " | RevocationChecked: " + this.RevocationChecked + " | RevocationUnknown: " + this.RevocationUnknown + " | IsIssuedByTrustedAuthority: " + this.IsIssuedByTrustedAuthority + " | IsTrustedTimestampAuthority: " + this.IsTrustedTimestampAuthority + " | Chain Length: " + Chain.ChainElements.Count;
        }
    }
}
