/*
 * Validates an X.509 certificate by building its chain with the .NET X509Chain at a caller-given
 * time, then condensing the chain status flags into one CertValidationState plus a few trust flags
 * in a CertValidatorResponse. Validate first builds without revocation checking. Only when the
 * caller asks for CRL checks, the chain is unbroken and it matches the hard-coded thumbprint lists
 * does Validate rebuild with online revocation. StoreX509Chain wraps the framework chain behind
 * IX509Chain and caches its element list and its trusted-authority result. It clears both on every
 * Build, so later queries reflect the latest build.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;

namespace Norvatec.Crypto
{
    #region CertValidationState Enum
    /// <summary>
    /// Declaration order doubles as a severity ranking: Validate replaces State only with a value
    /// that compares greater, so Ok &lt; Revoked &lt; NotTimeValid &lt; NotSignatureValid &lt;
    /// UntrustedRoot &lt; NotValidForUsage.
    /// </summary>
    public enum CertValidationState
    {
        /// <summary>
        /// No validation errors
        /// </summary>
        Ok,
        /// <summary>
        /// Revoked or Invalid
        /// </summary>
        Revoked,
        /// <summary>
        /// Cert date/time is invalid
        /// </summary>
        NotTimeValid,
        /// <summary>
        /// Signature could not be verified or contained garbage
        /// </summary>
        NotSignatureValid,
        /// <summary>
        /// Root is untrusted (known issues: Untrusted.  RootHash mismatch)
        /// </summary>
        UntrustedRoot,
        /// <summary>
        /// Cert is not eligible for purpose, like (timestampping)
        /// </summary>
        NotValidForUsage,
        /// <summary>
        /// If cert was determined to be issued by a commercial trusted CA, and the
        /// signature failed verification.  This is a serious validation error 
        /// </summary>
        NotSignatureValidCaTrusted,

        /// <summary>
        /// PartialChain has the highest value and Validate assigns it without comparing, so once it
        /// is set no later status flag can lower it.
        /// </summary>
        PartialChain,
    }
    #endregion

	public static class CertValidator
	{
        #region X509ChainElement class
        /// <summary>
        /// Pairs one chain certificate with its per-element status flags; the internal constructor
        /// means only this assembly creates them, and StoreX509Chain fills them from the framework
        /// chain.
        /// </summary>
        public class X509ChainElement
        {
            internal X509ChainElement(X509Certificate2 certificate, X509ChainStatus[] chainStatus)
            {
                this.Certificate = certificate;
                this.ChainElementStatus = chainStatus;
            }


            public X509Certificate2 Certificate { get; private set; }
            public X509ChainStatus[] ChainElementStatus { get; private set; }

        }
        #endregion

        #region Store Chain class
        /// <summary>
        /// Default IX509Chain backed by a single framework X509Chain instance; policy changes go
        /// straight to that instance, so a rebuild after changing ChainPolicy reuses the same
        /// object with the new settings.
        /// </summary>
        private class StoreX509Chain : IX509Chain
        {
            #region Fields

            private X509Chain m_chain = new X509Chain();
            /// <summary>
            /// Cached result of CertIsIssuedByTrustedAuthority; null means it has not yet been
            /// computed for the current build.
            /// </summary>
            public Nullable<bool> m_isIssuedByTrustedAuthority = null;

            #endregion


            #region Ctor
            #endregion


            #region IX509Chain Members

            #region Public Methods
            public X509ChainPolicy ChainPolicy
            {
                get { return m_chain.ChainPolicy; }
                set { m_chain.ChainPolicy = value; }
            }

            List<X509ChainElement> m_chainElementCollection;
            public List<X509ChainElement> ChainElements
            {
                get
                {
                    // The wrapped list is built once and reused on later reads until the next
                    // Build clears it.
                    if (m_chainElementCollection == null)
                    {
                        m_chainElementCollection = new List<X509ChainElement>();
                        foreach (System.Security.Cryptography.X509Certificates.X509ChainElement element in m_chain.ChainElements)
                        {
                            m_chainElementCollection.Add(new X509ChainElement(element.Certificate, element.ChainElementStatus));
                        }
                    }
                    return m_chainElementCollection;
                }
            }

            public X509ChainStatus[] ChainStatus
            {
                get { return m_chain.ChainStatus; }
            }

            public bool Build(X509Certificate2 cert)
            {
                // Both caches describe the previous chain, so they are cleared before building;
                // otherwise, after a revocation rebuild, callers would see stale elements or a
                // stale trust verdict.
                m_chainElementCollection = null;
                m_isIssuedByTrustedAuthority = null;
                return m_chain.Build(cert);
            }

            /// <summary>
            /// Revocation testing is just another Build; whether revocation is actually checked
            /// depends on the RevocationMode the caller set in ChainPolicy beforehand.
            /// </summary>
            public bool TestRevocation(X509Certificate2 cert)
            {
                return Build(cert);
            }

            /// <summary>
            /// Thumbprints are compared by exact string match against X509Certificate2.Thumbprint,
            /// which yields uppercase hex, so entries must stay in that form.
            /// </summary>
            private static string[] _TrustedRootCAHash = new string[] {
				"9B0959898154081BF6A90E9B9E58A4690C9BA104", //VeriSign
				"AF3B84BA343763BBBE036C765A44119E48B52D34", //Thawte
				"A0F8DB3F0BF417693B282EB74A6AD86DF9D448A3",
				"62A69CFB4E9318297E83F94BFFEBDD1AE5F31E3A",
				"8CAD7F7032D3479A2001161BED21E8829197323A",
			};
            /// <summary>
            /// True only for a two-element chain, leaf plus root, whose top thumbprint is in
            /// _TrustedRootCAHash; chains that pass through an intermediate never match here.
            /// </summary>
            public bool CertIsIssuedByTrustedRoot()
            {
                return m_chain.ChainElements.Count == 2 &&
                    Array.IndexOf<string>(_TrustedRootCAHash, m_chain.ChainElements[m_chain.ChainElements.Count - 1].Certificate.Thumbprint) > -1;
            }

            /// <summary>
            /// Issuing CA thumbprints, accepted either as the top of a two-element chain or as the
            /// middle certificate of a three-element chain.
            /// </summary>
            private static string[] _TrustedCAHash = new string[]{
				"6E32893F22A5E1CD9CD632E410E276FF14B766BE",
				"986658B94448A2A085F97B060F8510ACD4AAD4B5",
				"64902AD7277AF3E32CD8CC1DC79DE1FD7F8069EA",
				"D2441AA8C203AECAA96E501F124D52B68FE4C375",
				"EDA1DCD6030968DD5F41D606567241CB80DD3AB1",
				"1BDB87C48102977CA27765E9CCA414246C6D88A2",
				"1004E08A7E0DDFA6FD1C2CF29C490C485390BF3D",
				"F5386DB9F3E2E9FE9613B66EFE40B5FD1FE833A1",
				"CBC58D4187F24206955E6A8B28AA2E80D4D8E3FD",
				"15C3D9FC1C8A9E8ED4B3F767F37246C5929F9829",
				"9CD492AE6B5D5184E206FA27817C5AECC3297794",
			};
            public bool CertIsIssuedByTrustedAuthority()
            {
                // Returns the cached answer; Build resets it to null.
                if (m_isIssuedByTrustedAuthority.HasValue)
                    return m_isIssuedByTrustedAuthority.Value;

                // all CA certificates in the chain are CertValidator.IsCertificateAuthority
                bool chainElementCertAreCAs = true;
                // Starts at 1 to skip the leaf; every certificate above it must pass
                // IsCertificateAuthority.
                for (int i = 1; i < m_chain.ChainElements.Count; i++)
                {
                    chainElementCertAreCAs = chainElementCertAreCAs && (CertValidator.IsCertificateAuthority(m_chain.ChainElements[i].Certificate));
                } 
                
                
                // Two shapes are accepted: two elements with the issuer in _TrustedCAHash, or
                // three elements with the root in _TrustedRootCAHash and the intermediate in
                // _TrustedCAHash. For example, a leaf, intermediate, root chain passes only if
                // both of those thumbprints are listed; any other chain length gives false.
                m_isIssuedByTrustedAuthority =
                    chainElementCertAreCAs && 
                        (m_chain.ChainElements.Count == 2 &&
                        Array.IndexOf<string>(_TrustedCAHash, m_chain.ChainElements[m_chain.ChainElements.Count - 1].Certificate.Thumbprint) > -1
                        || m_chain.ChainElements.Count == 3 &&
                        Array.IndexOf<string>(_TrustedRootCAHash, m_chain.ChainElements[m_chain.ChainElements.Count - 1].Certificate.Thumbprint) > -1 &&
                        Array.IndexOf<string>(_TrustedCAHash, m_chain.ChainElements[m_chain.ChainElements.Count - 2].Certificate.Thumbprint) > -1);
                return m_isIssuedByTrustedAuthority.Value;
            }

            public bool CertIsTrustedTimestampAuthority()
            {
                // ChainElements[0] is the leaf. It is reached only after a trust check has passed,
                // which needs two or three elements, so the index exists.
                return (this.CertIsIssuedByTrustedAuthority() || this.CertIsIssuedByTrustedRoot())
                    && CertValidator.IsRfc3161TimestampAuthority(m_chain.ChainElements[0].Certificate);
            }
            #endregion

            #endregion
        }
        #endregion

        /// <summary>
        /// Abstraction of a built chain, exposed to callers through CertValidatorResponse.Chain;
        /// Build must run before the other members return meaningful data.
        /// </summary>
        public interface IX509Chain 
        {
            #region Public Methods
            X509ChainPolicy ChainPolicy { get; set; }

            List<X509ChainElement> ChainElements { get; }

            X509ChainStatus[] ChainStatus { get; }

            bool Build(X509Certificate2 cert);

            bool TestRevocation(X509Certificate2 cert);

            bool CertIsIssuedByTrustedRoot();
            
            bool CertIsIssuedByTrustedAuthority();

            bool CertIsTrustedTimestampAuthority();
            #endregion
        }

		/// <summary>
		/// Throws on a null certificate; time sets the moment at which validity periods are judged,
		/// and checkCrl requests an online revocation pass.
		/// </summary>
		public static CertValidatorResponse Validate(X509Certificate2 certificate, DateTime time, bool checkCrl)
		{
            if (certificate == null)
                throw new ArgumentNullException("certificate");

            CertValidatorResponse response = new CertValidatorResponse();            
            response.RevocationChecked = false;
            
            IX509Chain chain = new StoreX509Chain();
			// ExcludeRoot limits any later revocation check to non-root certificates; the first
			// build uses NoCheck, so the trust decision below needs no network access.
			chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chain.ChainPolicy.VerificationTime = time;

            // BuildOk reflects this first build unless the revocation pass below overwrites it.
            response.BuildOk = chain.Build(certificate);

				
			// Revocation is checked only for unbroken chains that match the thumbprint lists; when
			// checkCrl is set, other chains get RevocationUnknown instead of failing.
			if (checkCrl && !CertChainIsBroken(chain) &&
                (chain.CertIsIssuedByTrustedAuthority() || chain.CertIsIssuedByTrustedRoot()))
			{
                response.RevocationChecked = true;
                // Online retrieval with a 30-second limit; TestRevocation rebuilds the same chain
                // object, which also resets the cached trust result.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
                response.BuildOk = chain.TestRevocation(certificate);
			}
			else
			{
				if (checkCrl)
				{
				    // we're not going to check revocation, but halting the process 
				    //because the CA isn't trusted seems silly
					response.RevocationUnknown = true;
				}
			}

            response.Chain = chain;
            // SelfIssued is evaluated only for a single-element chain and stays false for longer
            // chains.
            if (chain.ChainElements.Count == 1)
            {
                response.SelfIssued = (certificate.Issuer == certificate.Subject);
            }

            response.State = CertValidationState.Ok;

            // Post process the chain.ChainStatus array and generate a higher level
            // state enum value
            for (int i = 0; i < chain.ChainStatus.Length; i++)
            {
                // Each flag can only raise State according to the enum order. For example, the
                // flags Revoked then UntrustedRoot end as UntrustedRoot, and UntrustedRoot then
                // Revoked also end as UntrustedRoot, because Revoked ranks lower.
                switch (chain.ChainStatus[i].Status)
                {
                    case X509ChainStatusFlags.NoError:
                        break;

                    // PartialChain and X509ChainStatusCyclic are two workarounds for Microsoft's
                    // totally broken X.509 path validation implementation.  Long chains which
                    // have multiple SIA and CA issuer entries confuses the hell out of the
                    // X509Chain implementation in .NET and severs the chain (ie. X509Chain
                    //  just refuses to build the parent chain beyond the break).

                    case X509ChainStatusFlags.PartialChain:
                    case X509ChainStatusFlags.Cyclic:
                        response.State = CertValidationState.PartialChain;
                        break;

                    case X509ChainStatusFlags.UntrustedRoot:
                        if (response.State < CertValidationState.UntrustedRoot)
                        {
                            response.State = CertValidationState.UntrustedRoot;
                        }
                        break;

                    case X509ChainStatusFlags.NotSignatureValid:
                        if (response.State < CertValidationState.NotSignatureValid)
                        {
                            response.State = CertValidationState.NotSignatureValid;
                        }
                        break;

                    case X509ChainStatusFlags.NotTimeValid:
                    case X509ChainStatusFlags.NotTimeNested:
                        if (response.State < CertValidationState.NotTimeValid)
                        {
                            response.State = CertValidationState.NotTimeValid;
                        }
                        break;

                    case X509ChainStatusFlags.Revoked:
                        if (response.State < CertValidationState.Revoked)
                        {
                            response.State = CertValidationState.Revoked;
                        }
                        break;

                    case X509ChainStatusFlags.NotValidForUsage:
                        if (response.State < CertValidationState.NotValidForUsage)
                        {
                            response.State = CertValidationState.NotValidForUsage;
                        }
                        break;

                    case X509ChainStatusFlags.RevocationStatusUnknown:
                        // An unknown revocation status does not change State; it is recorded only
                        // when the caller asked for CRL checks.
                        if (checkCrl)
						{
							response.RevocationUnknown = true;
						}
                        break;

                    // Ignoring:
                    //     HasNotSupportedNameConstraint, 
                    //     HasNotDefinedNameConstraint, 
                    //     HasNotPermittedNameConstraint, 
                    //     HasExcludedNameConstraint, 
                    //     InvalidExtension, 
                    //     InvalidPolicyConstraints, 
                    //     InvalidBasicConstraints, 
                    //     InvalidNameConstraints, 
                    //     CtlNotTimeValid, 
                    //     CtlNotSignatureValid, 
                    //     CtlNotValidForUsage, 
                    //     OfflineRevocation, 
                    //     NoIssuanceChainPolicy:
                    default:
                        break;
                }
            }

			// Both trust flags require an unbroken chain; because Build cleared the cache, they
			// reflect the last build, including the revocation rebuild when it ran.
			response.IsIssuedByTrustedAuthority = !CertChainIsBroken(chain) && chain.CertIsIssuedByTrustedAuthority();
            response.IsTrustedTimestampAuthority = !CertChainIsBroken(chain) && chain.CertIsTrustedTimestampAuthority();

            return response;
		}

        /// <summary>
        /// Time and revocation flags do not count as broken, so an expired or revoked chain can
        /// still be judged for trust and reach the revocation pass.
        /// </summary>
        private static bool CertChainIsBroken(IX509Chain chain)
        {
				for (int i = 0; i < chain.ChainStatus.Length; i++)
				{
					switch (chain.ChainStatus[i].Status)
					{
                        // This is a list of X509ChainStatusFlags values which will lead
                        // to "PartialChain" and thus the breakage of the X509Chain
                        // implementation in .NET
                        case X509ChainStatusFlags.NotSignatureValid:
                        case X509ChainStatusFlags.UntrustedRoot:
                        case X509ChainStatusFlags.Cyclic:
                        case X509ChainStatusFlags.PartialChain:
                            return true;
					}
				}
            return false;
        }

        #region Other helper functions
        /// <summary>
        /// Extension method; a certificate counts as a CA unless it carries a Key Usage extension
        /// lacking KeyCertSign, so a certificate with no Key Usage extension at all passes.
        /// </summary>
        internal static bool IsCertificateAuthority(this X509Certificate2 cert)
		{
            bool isCa = true;
            foreach (X509Extension extension in cert.Extensions)
            {
                if (extension is X509KeyUsageExtension)
                {
                    X509KeyUsageExtension usageExtension = (X509KeyUsageExtension)extension;
                    isCa = isCa && (usageExtension.KeyUsages & X509KeyUsageFlags.KeyCertSign) == X509KeyUsageFlags.KeyCertSign;
                }
            }
			return isCa;
		}
        
        /// <summary>
        /// Requires all three: the DigitalSignature and NonRepudiation key usages, and a time
        /// stamping Enhanced Key Usage extension.
        /// </summary>
        internal static bool IsRfc3161TimestampAuthority(this X509Certificate2 cert)
        {
            bool useOk = false;
            bool nonRepOk = false;
            bool extensionOk = false;
            foreach (X509Extension extension in cert.Extensions)
            {
                if (extension is X509KeyUsageExtension)
                {
                    X509KeyUsageExtension usageExtension = (X509KeyUsageExtension)extension;
                    nonRepOk = nonRepOk || (usageExtension.KeyUsages & X509KeyUsageFlags.NonRepudiation) == X509KeyUsageFlags.NonRepudiation;
                    useOk = useOk || (usageExtension.KeyUsages & X509KeyUsageFlags.DigitalSignature) == X509KeyUsageFlags.DigitalSignature;
                }
                else if (extension is X509EnhancedKeyUsageExtension)
                {
                    X509EnhancedKeyUsageExtension enhancedUsageExt = (X509EnhancedKeyUsageExtension)extension;
                    foreach (Oid oid in enhancedUsageExt.EnhancedKeyUsages)
                    {
                        if (oid.Value == "1.3.6.1.5.5.7.3.8") // Timestamp extended key usage
                        {
                            extensionOk = true;
                            break;
                        }
                    }
                    // The time stamping purpose alone is not enough: the extension must also be
                    // critical and list exactly one usage, so an EKU listing time stamping plus
                    // code signing fails.
                    extensionOk = extensionOk && enhancedUsageExt.Critical && enhancedUsageExt.EnhancedKeyUsages.Count == 1;
                }
            }
            // Without DigitalSignature the result is false whatever the other checks found.
            if (useOk)
                return nonRepOk && extensionOk;
            return false;
        }

        
        #endregion
    }
}
