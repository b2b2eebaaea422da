using System;
using System.Collections.Generic;
using System.Security.Cryptography.Xml;
using System.Net.Mime;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Norvatec.Crypto.SoapSec
{
    /// <summary>
    /// SoapSec
    /// </summary>
    public class SoapSec
    {
        private const int DEFAULT_TTL_IN_SECONDS = 5 * 60;
        protected string _SecurityElement{get{return "/soap:Envelope/soap:Header/wsse:Security";}}
        protected string _SignatureElement{get{return "/soap:Envelope/soap:Header/wsse:Security[position()=1]/ds:Signature";}}

        protected string _SecurityElementSoap12 { get { return "/soap12:Envelope/soap12:Header/wsse:Security"; } }
        protected string _SignatureElementSoap12 { get { return "/soap12:Envelope/soap12:Header/wsse:Security[position()=1]/ds:Signature"; } }

        protected const string PREFIX_ELEMENT_ID = "Id-";
        protected const string PREFIX_TIMESTAMP_ID = "Timestamp-";

        private const string DATE_FORMAT = "yyyy-MM-ddTHH:mm:ssZ";

        /// <summary>
        /// Inicializace instance, kterou nelze bezprostředně použít, protože je nutné nastavit Action, ReplyTo a To a případně ještě další povinné a volitelné položky
        /// </summary>
        public SoapSec() 
        {
            TtlInSeconds = -1;
            IncludeOptions = SignatureIncludeOptions.None;
        }

        public int TtlInSeconds { get; set; }

        /// <summary>
        /// Which optional elements to include in Envelope/Header and sign with the body
        /// </summary>
        public SignatureIncludeOptions IncludeOptions { get; set; }

        /// <summary>
        /// WS-Adress Header
        /// wsa:Action
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// WS-Adress Header
        /// wsa:From
        /// </summary>
        public string From { get; set; }

        /// <summary>
        /// WS-Adress Header
        /// wsa:ReplyTo
        /// </summary>
        public string ReplyTo { get; set; }

        /// <summary>
        /// WS-Adress Header
        /// wsa:To
        /// </summary>
        public string To { get; set; }

        /// <summary>
        /// Performs the digital signature on the <paramref name="soapDom"/> using <paramref name="cert"/>.
        /// </summary>
        /// <param name="soapDom">SOAP message</param>
        /// <param name="cert">Certificate to use for signature</param>
        public void PerformSoapSecurity(XmlDocument soapDom, X509Certificate2 cert)
        {
            if (soapDom == null)
                throw new ArgumentNullException("soapDom");
            if (cert == null)
                throw new ArgumentNullException("cert");

            XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);

            if (soapDom.DocumentElement.LocalName != "Envelope" || soapDom.DocumentElement.NamespaceURI != nsmgr.LookupNamespace("soap"))
                throw new ArgumentException("soapDom is not soap:Envelope");

            // write namespaces in root element
            soapDom.DocumentElement.SetAttribute("xmlns:wsa", "http://schemas.xmlsoap.org/ws/2004/03/addressing");
            soapDom.DocumentElement.SetAttribute("xmlns:wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            soapDom.DocumentElement.SetAttribute("xmlns:wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");

            List<string> signedElementIDs = new List<string>();
            _GenerateSoapHeader(soapDom, signedElementIDs);

            _GenerateAdditionalElements(soapDom, cert, signedElementIDs);

            // sign soap:Body
            XmlNode soapBody = null;
            foreach (XmlNode node in soapDom.DocumentElement.ChildNodes)
            {
                if (node.LocalName == "Body" && node.NamespaceURI == soapDom.DocumentElement.NamespaceURI)
                {
                    soapBody = node;
                    break;
                }
            }

            if (soapBody == null)
                throw new ArgumentException("soapDom doesn't contain soap:Body");

            string wsuID = PREFIX_ELEMENT_ID + Guid.NewGuid().ToString();
            signedElementIDs.Add(wsuID);

            XmlAttribute wsuIdAttr = soapDom.CreateAttribute("wsu", "Id", nsmgr.LookupNamespace("wsu"));
            wsuIdAttr.InnerText = wsuID;
            soapBody.Attributes.Append(wsuIdAttr);

            XmlElement signature = _GetSignature(soapDom, cert, signedElementIDs);

            soapDom.SelectSingleNode(_SecurityElement, nsmgr).AppendChild(signature);
        }


         

        /// <summary>
        /// Performs the digital signature on the <paramref name="soapDom"/> using <paramref name="certSubjName"/>.
        /// </summary>
        /// <param name="soapDom">SOAP message</param>
        /// <param name="certSubjName">subject name of the certificate to use for signature</param>
        public void PerformSoapSecurity(XmlDocument soapDom, string certSubjName)
        {
            X509Certificate2 cert = _GetCertificate(certSubjName);
            PerformSoapSecurity(soapDom, cert);
        }

        /// <summary>
        /// Veries the signature on <paramref name="soapDom"/>.
        /// </summary>
        /// <param name="soapDom">SOAP message</param>
        /// <param name="verifySignatureOnly">not used</param>
        /// <returns>true if <paramref name="soapDom"/>'s signature is valid; false otherwise</returns>
        public bool VerifySignature(XmlDocument soapDom, bool verifySignatureOnly)
        {
            X509Certificate2 cert;
            return VerifySignature(soapDom, out cert) == SignatureState.Valid;
        }


        /// <summary>
        /// Veries the signature on <paramref name="soapDom"/>.
        /// </summary>
        /// <param name="soapDom">SOAP message</param>
        /// <param name="cert"></param>
        /// <returns>true if <paramref name="soapDom"/>'s signature is valid; false otherwise</returns>
        public SignatureState VerifySignature(XmlDocument soapDom, out X509Certificate2 cert)
        {
            if (soapDom == null)
                throw new ArgumentNullException("soapDom");

            XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);

            if (soapDom.DocumentElement.LocalName != "Envelope" || soapDom.DocumentElement.NamespaceURI != nsmgr.LookupNamespace("soap"))
                throw new ArgumentException("soapDom is not soap:Envelope");

            //Load the Signature node.  
            XmlElement signatureElement = soapDom.SelectSingleNode(_SignatureElement, nsmgr) as XmlElement;

            if (signatureElement == null)
            {
                cert = null; 
                return SignatureState.None;
            }

            // Create a new SignedXml instance for verifying the soap message. 
            SignedXmlWithId signedXml = new SignedXmlWithId(soapDom);

            //Load the signature node.  
            signedXml.LoadXml(signatureElement);

            // find soap:Header
            XmlNode soapHeader = null;
            foreach (XmlNode node in soapDom.DocumentElement.ChildNodes)
            {
                if (node.NamespaceURI == soapDom.DocumentElement.NamespaceURI && node.LocalName == "Header")
                {
                    soapHeader = node;
                    break;
                }
            }

            if (soapHeader == null)
                throw new ApplicationException("soap:Header not found!");

            // check all signing references
            bool bodyIsReferenced = false;
            IncludeOptions = SignatureIncludeOptions.None;

            foreach (Reference reference in signedXml.SignedInfo.References)
            {
                _TestTransformIsAllowed(reference.TransformChain);

                string refUri = reference.Uri;

                if (refUri.Length < 1 || refUri[0] != '#')
                    throw new ApplicationException("Only local references allowed!");

                string refId = refUri.Substring(1);

                XmlElement refElement = signedXml.GetIdElement(soapDom, refId);

                if (refElement == null)
                    throw new ApplicationException("Element not found: " + refId);

                if (refElement.NamespaceURI == soapDom.DocumentElement.NamespaceURI && refElement.LocalName == "Body")
                {
                    //  check parent
                    if (refElement.ParentNode != soapDom.DocumentElement)
                        throw new ApplicationException("Wrong parent of soap:Body!");

                    bodyIsReferenced = true;
                }
                else if (refElement.NamespaceURI == nsmgr.LookupNamespace("wsa"))
                {
                    if (refElement.ParentNode != soapHeader)
                        throw new ApplicationException("Wrong parent of wsa:" + refElement.LocalName + "!");

                    switch (refElement.LocalName)
                    {
                        case "Action":
                            if ((IncludeOptions & SignatureIncludeOptions.Action) == SignatureIncludeOptions.Action)
                                throw new ApplicationException("Duplicate wsa:" + refElement.LocalName + "!");
                            IncludeOptions |= SignatureIncludeOptions.Action;
                            Action = refElement.InnerText;
                            break;

                        case "MessageID":
                            if ((IncludeOptions & SignatureIncludeOptions.MessageId) == SignatureIncludeOptions.MessageId)
                                throw new ApplicationException("Duplicate wsa:" + refElement.LocalName + "!");
                            IncludeOptions |= SignatureIncludeOptions.MessageId;
                            break;

                        case "To":
                            if ((IncludeOptions & SignatureIncludeOptions.To) == SignatureIncludeOptions.To)
                                throw new ApplicationException("Duplicate wsa:" + refElement.LocalName + "!");
                            IncludeOptions |= SignatureIncludeOptions.To;
                            To = refElement.InnerText;
                            break;

                        case "From":
                            if ((IncludeOptions & SignatureIncludeOptions.From) == SignatureIncludeOptions.From)
                                throw new ApplicationException("Duplicate wsa:" + refElement.LocalName + "!");
                            IncludeOptions |= SignatureIncludeOptions.From;
                            From = refElement.InnerText;
                            break;

                        case "ReplyTo":
                            if ((IncludeOptions & SignatureIncludeOptions.ReplyTo) == SignatureIncludeOptions.ReplyTo)
                                throw new ApplicationException("Duplicate wsa:" + refElement.LocalName + "!");
                            IncludeOptions |= SignatureIncludeOptions.ReplyTo;
                            ReplyTo = refElement.InnerText;
                            break;
                    }
                }
                else if (refElement.NamespaceURI == nsmgr.LookupNamespace("wsu"))
                {
                    if (refElement.LocalName == "Timestamp")
                    {
                        if (refElement.ParentNode != signatureElement.ParentNode)
                            throw new ApplicationException("Wrong parent of wsu:" + refElement.LocalName + "!");
                        if ((IncludeOptions & SignatureIncludeOptions.Timestamp) == SignatureIncludeOptions.Timestamp)
                            throw new ApplicationException("Duplicate wsu:" + refElement.LocalName + "!");
                        XmlNode expires = refElement.SelectSingleNode("wsu:Expires", nsmgr);
                        if (expires != null && XmlConvert.ToDateTime(expires.InnerText, XmlDateTimeSerializationMode.Utc) < DateTime.UtcNow)
                            throw new ApplicationException("Expired wsu:" + refElement.LocalName + "!");
                        IncludeOptions |= SignatureIncludeOptions.Timestamp;
                    }
                }
            }

            if (!bodyIsReferenced)
                throw new ApplicationException("soap:Body is not signed!");

            // find certificate
            XmlElement keyInfoElement = signedXml.Signature.KeyInfo.GetXml();

            cert = _GetCertificateByKeyInfo(soapDom, signedXml, keyInfoElement);

            if (cert == null)
                throw new Exception("Cannot find certificate!");

            if (!signedXml.CheckSignature(cert.PublicKey.Key))
                return SignatureState.Invalid;
            
            return SignatureState.Valid;
        }

        void _TestTransformIsAllowed(TransformChain chain)
        {
            foreach (Transform transform in chain)
            {
                string algorithm = transform.Algorithm;

                if (algorithm != "http://www.w3.org/TR/2001/REC-xml-c14n-20010315" &&
                    algorithm != "http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments" &&
                    algorithm != "http://www.w3.org/2001/10/xml-exc-c14n#" &&
                    algorithm != "http://www.w3.org/2001/10/xml-exc-c14n#WithComments")
                {
                    throw new ApplicationException("Disallowed transform: " + algorithm);
                }
            }
        }


        // wsse:SecurityTokenReference
        protected virtual X509Certificate2 _GetCertificateByKeyInfo(XmlDocument soapDom, SignedXml signed, XmlElement keyInfo)
        {
            string identifier = keyInfo.InnerText;
            return _GetCertificateByKeyIdentifier(identifier);
        }

        protected XmlElement _GetKeyInfo(XmlDocument soapDom, X509Certificate2 cert) 
        {
            XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.CreateNavigator().NameTable);
            XmlElement KeyInfo = soapDom.CreateElement("KeyInfo", nsmgr.LookupNamespace("ds"));

            XmlElement SecurityTokenReference = soapDom.CreateElement("wsse:SecurityTokenReference", nsmgr.LookupNamespace("wsse"));
            SecurityTokenReference.AppendChild(_SecurityTokenReference(soapDom, cert));

            KeyInfo.AppendChild(SecurityTokenReference);
            return KeyInfo;
        
        }

        protected virtual XmlElement _SecurityTokenReference(XmlDocument soapDom, X509Certificate2 cert) 
        {
            XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.CreateNavigator().NameTable);
            SubjectKeyIdentifier ski = new SubjectKeyIdentifier(cert);
            string identifier = ski.GetKeyIdentifier();

            XmlElement KeyIdentifier = soapDom.CreateElement("wsse:KeyIdentifier", nsmgr.LookupNamespace("wsse"));
            KeyIdentifier.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509SubjectKeyIdentifier");
            KeyIdentifier.SetAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
            KeyIdentifier.InnerText = identifier;

            return KeyIdentifier;
        }



        // build soap:Header
        protected void _GenerateSoapHeader(XmlDocument soapDom, List<string> signedElementIDs)
        {
            _GenerateSoapHeader(soapDom, signedElementIDs, "wsa");
        }
        protected void _GenerateSoapHeader(XmlDocument soapDom, List<string> signedElementIDs, string wsaPrefix)
        {
            XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);

            // create Header
            XmlElement soapRoot = soapDom.DocumentElement;

            // remove Header if it exists, we cannot have two Headers!
            XmlElement outOfPlaceExistingHeader = null;
            foreach (XmlNode element in soapRoot.ChildNodes)
            {
                if (element.LocalName == "Header" && element.NamespaceURI == nsmgr.LookupNamespace("soap"))
                {
                    outOfPlaceExistingHeader = element as XmlElement;
                    break;
                }
            }

            XmlElement soapHeader = soapDom.CreateElement(soapRoot.Prefix, "Header", soapRoot.NamespaceURI);

            // remove Header if it exists, we cannot have two Headers!
            if (outOfPlaceExistingHeader == null)
                soapRoot.PrependChild(soapHeader);
            else
                soapRoot.ReplaceChild(soapHeader, outOfPlaceExistingHeader);

            if (Action != null)
            {
                // add Action
                XmlElement soapAction = soapDom.CreateElement(wsaPrefix + ":Action", nsmgr.LookupNamespace(wsaPrefix));
                soapAction.InnerText = Action;

                if ((IncludeOptions & SignatureIncludeOptions.Action) == SignatureIncludeOptions.Action)
                {
                    string wsuID = PREFIX_ELEMENT_ID + Guid.NewGuid().ToString();
                    signedElementIDs.Add(wsuID);

                    // add wsu:Id
                    XmlAttribute wsuIdAttr = soapDom.CreateAttribute("wsu", "Id", nsmgr.LookupNamespace("wsu"));
                    wsuIdAttr.InnerText = wsuID;
                    soapAction.Attributes.Append(wsuIdAttr);

                    if (wsaPrefix == "wsa200408")
                    {
                        XmlAttribute MustUnderstandAttr = soapDom.CreateAttribute("soap12", "mustUnderstand", nsmgr.LookupNamespace("soap12"));
                        MustUnderstandAttr.InnerText = "1";
                        soapAction.Attributes.Append(MustUnderstandAttr);
                    }
                }
                soapHeader.AppendChild(soapAction);
            }


            // add MessageID
            XmlElement soapMessageId = soapDom.CreateElement(wsaPrefix + ":MessageID", nsmgr.LookupNamespace(wsaPrefix));
            soapMessageId.InnerText = _GetMessageID();

            if ((IncludeOptions & SignatureIncludeOptions.MessageId) == SignatureIncludeOptions.MessageId)
            {
                string wsuID = PREFIX_ELEMENT_ID + Guid.NewGuid().ToString();
                signedElementIDs.Add(wsuID);

                // add wsu:Id
                XmlAttribute wsuIdAttr = soapDom.CreateAttribute("wsu", "Id", nsmgr.LookupNamespace("wsu"));
                wsuIdAttr.InnerText = wsuID;
                soapMessageId.Attributes.Append(wsuIdAttr);
            }
            soapHeader.AppendChild(soapMessageId);

            if (To != null)
            {
                // add To
                XmlElement soapTo = soapDom.CreateElement(wsaPrefix + ":To", nsmgr.LookupNamespace(wsaPrefix));
                soapTo.InnerText = To;
                if ((IncludeOptions & SignatureIncludeOptions.To) == SignatureIncludeOptions.To)
                {
                    string wsuID = PREFIX_ELEMENT_ID + Guid.NewGuid().ToString();
                    signedElementIDs.Add(wsuID);

                    // add wsu:Id
                    XmlAttribute wsuIdAttr = soapDom.CreateAttribute("wsu", "Id", nsmgr.LookupNamespace("wsu"));
                    wsuIdAttr.InnerText = wsuID;
                    soapTo.Attributes.Append(wsuIdAttr);

                    if (wsaPrefix == "wsa200408")
                    {
                        XmlAttribute MustUnderstandAttr = soapDom.CreateAttribute("soap12", "mustUnderstand", nsmgr.LookupNamespace("soap12"));
                        MustUnderstandAttr.InnerText = "1";
                        soapTo.Attributes.Append(MustUnderstandAttr);
                    }
                }
                soapHeader.AppendChild(soapTo);
            }

            if (From != null)
            {
                // add From
                XmlElement soapFrom = soapDom.CreateElement(wsaPrefix + ":From", nsmgr.LookupNamespace(wsaPrefix));

                if (wsaPrefix == "wsa200408")
                {
 
                    XmlElement address = soapDom.CreateElement(wsaPrefix + ":Address", nsmgr.LookupNamespace(wsaPrefix));
                    address.InnerText = From;
                    soapFrom.AppendChild(address);
                }
                else
                {
                    soapFrom.InnerText = From;
                }

                if ((IncludeOptions & SignatureIncludeOptions.From) == SignatureIncludeOptions.From)
                {
                    string wsuID = PREFIX_ELEMENT_ID + Guid.NewGuid().ToString();
                    signedElementIDs.Add(wsuID);

                    // add wsu:Id
                    XmlAttribute wsuIdAttr = soapDom.CreateAttribute("wsu", "Id", nsmgr.LookupNamespace("wsu"));
                    wsuIdAttr.InnerText = wsuID;
                    soapFrom.Attributes.Append(wsuIdAttr);
                }
                soapHeader.AppendChild(soapFrom);
            }

            if (ReplyTo != null)
            {
                // add ReplyTo
                XmlElement soapReplyTo = soapDom.CreateElement(wsaPrefix + ":ReplyTo", nsmgr.LookupNamespace(wsaPrefix));

                if (wsaPrefix == "wsa200408")
                {
                    XmlElement address = soapDom.CreateElement(wsaPrefix + ":Address", nsmgr.LookupNamespace(wsaPrefix));
                    address.InnerText = ReplyTo;
                    soapReplyTo.AppendChild(address);
                }
                else
                {
                    soapReplyTo.InnerText = ReplyTo;
                }

                if ((IncludeOptions & SignatureIncludeOptions.ReplyTo) == SignatureIncludeOptions.ReplyTo)
                {
                    string wsuID = PREFIX_ELEMENT_ID + Guid.NewGuid().ToString();
                    signedElementIDs.Add(wsuID);

                    // add wsu:Id
                    XmlAttribute wsuIdAttr = soapDom.CreateAttribute("wsu", "Id", nsmgr.LookupNamespace("wsu"));
                    wsuIdAttr.InnerText = wsuID;
                    soapReplyTo.Attributes.Append(wsuIdAttr);
                }
                soapHeader.AppendChild(soapReplyTo);
            }

            // add Security
            XmlElement soapSecurity = soapDom.CreateElement("wsse:Security", nsmgr.LookupNamespace("wsse"));
            
            if (wsaPrefix == "wsa200408")
            {
                soapSecurity.SetAttribute("mustUnderstand", nsmgr.LookupNamespace("soap12"), "1");
            }
            else
            {
                soapSecurity.SetAttribute("mustUnderstand", nsmgr.LookupNamespace("soap"), "1");
            }
            
            soapHeader.AppendChild(soapSecurity);

            XmlElement soapTimestamp = _GetTimestamp(soapDom);
            soapSecurity.AppendChild(soapTimestamp);

            if ((IncludeOptions & SignatureIncludeOptions.Timestamp) == SignatureIncludeOptions.Timestamp)
            {
                string wsuID = PREFIX_TIMESTAMP_ID + Guid.NewGuid().ToString();
                signedElementIDs.Add(wsuID);

                // add wsu:Id
                XmlAttribute wsuIdAttr = soapDom.CreateAttribute("wsu", "Id", nsmgr.LookupNamespace("wsu"));
                wsuIdAttr.InnerText = wsuID;
                soapTimestamp.Attributes.Append(wsuIdAttr);
            }
        }

        // pokud je tohle potreba v partnerske implementaci, lze ji udelat za behu programu podedenim Signxl
        protected virtual void _GenerateAdditionalElements(XmlDocument soapDom, X509Certificate2 signingCert, List<string> signedElementIDs)
        {
        }

        protected virtual string _GetMessageID()
        {
            return "uuid:" + Guid.NewGuid(); 
        }

        protected XmlElement _GetTimestamp(XmlDocument soapDom)
        {
            XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);

            XmlElement soapTimestamp = soapDom.CreateElement("wsu:Timestamp", nsmgr.LookupNamespace("wsu"));

            DateTime now = DateTime.UtcNow;
            XmlElement created = soapDom.CreateElement("wsu:Created", nsmgr.LookupNamespace("wsu"));
            created.InnerText = now.ToString(DATE_FORMAT);
            soapTimestamp.AppendChild(created);

            if (TtlInSeconds >= 0)
            {
                DateTime expires = now.AddSeconds(TtlInSeconds);
                XmlElement xmlExpires = soapDom.CreateElement("wsu:Expires", nsmgr.LookupNamespace("wsu"));
                xmlExpires.InnerText = expires.ToString(DATE_FORMAT);
                soapTimestamp.AppendChild(xmlExpires);
            }

            return soapTimestamp;
        }

        protected X509Certificate2 _GetCertificate(string name)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindBySubjectName, name, false);

                if (certificates.Count >= 1)
                    return certificates[0];
                else
                    return null;
            }
            finally
            {
                store.Close();
            }
        }

        protected X509Certificate2 _GetCertificateByKeyIdentifier(string keyIdentifier)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    SubjectKeyIdentifier ski = new SubjectKeyIdentifier(cert);
                    string identifier = ski.GetKeyIdentifier();

                    if (identifier == keyIdentifier)
                        return cert;
                }
                return null;
                
            }
            finally
            {
                store.Close();
            }
        }

        protected virtual XmlElement _GetSignature(XmlDocument soapDom, X509Certificate2 cert, List<string> signedElementIDs)
        {
            // Create the message signing request... 
            SignedXmlWithId signed = new SignedXmlWithId(soapDom);
            signed.SigningKey = cert.PrivateKey;
            signed.SignedInfo.CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#";

            RSACryptoServiceProvider RSACsp = signed.SigningKey as RSACryptoServiceProvider;
            if (RSACsp != null)
            {
                string providerName = RSACsp.CspKeyContainerInfo.ProviderName;
                if ((providerName == "Microsoft Enhanced RSA and AES Cryptographic Provider" ||
                    providerName == "Microsoft Enhanced RSA and AES Cryptographic Provider (Prototype)") &&
                    CryptoConfig.CreateFromName("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256") != null) // check we have it present (none pre-SP1 XP)
                {
                    signed.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                }
                else
                {
                    signed.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
                }
            }

            Signature xmlSignature = signed.Signature;
            _AddReferences(xmlSignature, signedElementIDs);

            KeyInfo keyInfo = new KeyInfo();
            keyInfo.LoadXml(_GetKeyInfo(soapDom, cert));
            xmlSignature.KeyInfo = keyInfo;

            signed.ComputeSignature();

            //Retrieve the value of the "Signature" element in the SOAP message.
            XmlElement SignedElement = signed.GetXml();

            return SignedElement;
        }


        protected virtual Signature _AddReferences(Signature xmlSignature, List<string> signedElementIDs)
        {
            foreach (string id in signedElementIDs)
            {
                // Add a reference to be signed. 
                Reference reference = new Reference("#" + id);

                // Add an exclusive canonicalization transformation to the reference. 
                reference.AddTransform(new XmlDsigExcC14NTransform());

                xmlSignature.SignedInfo.AddReference(reference);
            }

            return xmlSignature;
        }


        protected XmlNamespaceManager _GetSoapNamespaces(XmlNameTable nameTable)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(nameTable);

            nsmgr.AddNamespace("soap", @"http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("soap12", @"http://www.w3.org/2003/05/soap-envelope");
            nsmgr.AddNamespace("ds", @"http://www.w3.org/2000/09/xmldsig#");
            nsmgr.AddNamespace("wsse", @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            nsmgr.AddNamespace("wsu", @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
            nsmgr.AddNamespace("wsa", @"http://schemas.xmlsoap.org/ws/2004/03/addressing");
            nsmgr.AddNamespace("wsa200408", @"http://schemas.xmlsoap.org/ws/2004/08/addressing");
            return nsmgr;
        }

        /// <summary>
        /// Decrypt a symetrical encrypted xml tag
        /// </summary>
        /// <param name="soapDom">SOAP Envelope xml containing an ecrypted tag</param>
        public void DecryptSoapData(XmlDocument soapDom)
        {
            throw new NotImplementedException("Funkce není podporovaná");
        }
    }
}
