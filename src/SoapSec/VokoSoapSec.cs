/*
 * Supplies the WS-Security X.509 token handling for a SOAP signer and verifier whose main flow
 * lives in the base class. When signing, the certificate is embedded as a base64
 * BinarySecurityToken with a fresh wsu:Id, and that Id is added to the signed element list. The
 * KeyInfo reference then points to the token by "#" plus the Id. When verifying, the same
 * reference is followed back to the token to rebuild the certificate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;

namespace Norvatec.Crypto.SoapSec {
    public class VokoSoapSec : SoapSec {

        private const string PREFIX_SEC_TOKEN = "SecurityToken-";

        /// <summary>
        /// Set by _GenerateAdditionalElements and read by _SecurityTokenReference. The token must
        /// be generated first, on the same instance, for the reference URI to match.
        /// </summary>
        private string _BinarySecurityTokenId;

        public VokoSoapSec() : base() {
        }

        protected override X509Certificate2 _GetCertificateByKeyInfo(XmlDocument soapDom, SignedXml signed, XmlElement keyInfo) {
            XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);

            // Returns null when KeyInfo holds no direct token reference or the referenced element
            // cannot be resolved, leaving the caller without a certificate.
            XmlNode certUrn = keyInfo.SelectSingleNode("./wsse:SecurityTokenReference/wsse:Reference/@URI", nsmgr);
            if (certUrn == null) {
                return null;
            }

            // Example: the URI "#SecurityToken-abc" gives the Id "SecurityToken-abc".
            String certId = certUrn.InnerText.Substring(1); // bez #
            XmlNode certBinaryTokenElem = signed.GetIdElement(soapDom, certId);

            if (certBinaryTokenElem == null) {
                return null;
            }

            // The element text is the DER certificate in base64, as written by
            // _GenerateAdditionalElements.
            X509Certificate2 certInBody = new X509Certificate2(Convert.FromBase64String(certBinaryTokenElem.InnerText));
            return certInBody;
        }

        protected override void _GenerateAdditionalElements(XmlDocument soapDom, X509Certificate2 cert, List<string> signedElementIDs) {
            XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);

            string cert64 = Convert.ToBase64String(cert.GetRawCertData());

            XmlElement BinarySecurityToken = soapDom.CreateElement("wsse:BinarySecurityToken", nsmgr.LookupNamespace("wsse"));
            BinarySecurityToken.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
            BinarySecurityToken.SetAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
            // A new GUID per call keeps the Id unique within the message. Adding it to
            // signedElementIDs makes the signature cover the embedded certificate too.
            _BinarySecurityTokenId = PREFIX_SEC_TOKEN + Guid.NewGuid().ToString();
            signedElementIDs.Add(_BinarySecurityTokenId);
            XmlAttribute wsuId = soapDom.CreateAttribute("wsu", "Id", nsmgr.LookupNamespace("wsu"));
            wsuId.InnerText = _BinarySecurityTokenId;
            BinarySecurityToken.Attributes.Append(wsuId);
            BinarySecurityToken.InnerText = cert64;
            // Requires the Security header to already exist at the _SecurityElement path when this
            // runs.
            soapDom.SelectSingleNode(this._SecurityElement, nsmgr).AppendChild(BinarySecurityToken);
        }

        protected override XmlElement _SecurityTokenReference(XmlDocument soapDom, X509Certificate2 cert) {
            XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);

            XmlElement ReferenceElem = soapDom.CreateElement("wsse:Reference", nsmgr.LookupNamespace("wsse"));
            ReferenceElem.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
            ReferenceElem.SetAttribute("URI", "#" + _BinarySecurityTokenId);
            return ReferenceElem;
        }
    }
}
