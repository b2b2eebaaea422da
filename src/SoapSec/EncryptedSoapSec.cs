/*
 * Adds WS-Security to a SOAP 1.2 envelope and checks it again on receipt. PerformSoapSecurity adds
 * namespace declarations, header elements and a BinarySecurityToken holding the signing
 * certificate, then gives the body a wsu:Id, builds the signature, encrypts the body's first child
 * and appends the signature to the Security header. The token's wsu:Id is kept in a field so that
 * _SecurityTokenReference can point at it later. On the receiving side, DecryptSoapData puts the
 * encrypted content back. VerifySignature then checks what each signature reference points to
 * before it validates the signature against the certificate named in KeyInfo.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Ds = System.Security.Cryptography.Xml;

namespace Norvatec.Crypto.SoapSec
{
  public class EncryptedSoapSec : SoapSec
  {
    /// <summary>
    /// Prefix for the BinarySecurityToken's wsu:Id; a GUID is appended to it, giving values like
    /// "SecurityToken-" followed by the GUID text.
    /// </summary>
    private const string PREFIX_SEC_TOKEN = "SecurityToken-";

    /// <summary>
    /// Set by _GenerateAdditionalElements and read by _SecurityTokenReference, so a reference
    /// always names the token most recently added by this instance.
    /// </summary>
    private string _BinarySecurityTokenId;
    private string _EncryptedKeyTokenId;

    public EncryptedSoapSec() : base()
    {
    }

    /// <summary>
    /// The steps run in a fixed order: the token ID must exist before the signature is built, the
    /// signature is built before the body content is encrypted, and it is appended last. As a
    /// result the Security header holds the token, then the EncryptedKey, then the Signature.
    /// </summary>
    public void PerformSoapSecurity(XmlDocument soapDom, X509Certificate2 signingCert, X509Certificate2 encryptionCert)
    {
      if (soapDom == null) throw new ArgumentNullException("soapDom");
      if (signingCert == null) throw new ArgumentNullException("signingCert");
      if (encryptionCert == null) throw new ArgumentNullException("encryptionCert");

      // Only a SOAP 1.2 Envelope root is accepted, judged by its local name and the namespace
      // mapped to the "soap12" prefix.
      XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);
      if (soapDom.DocumentElement.LocalName != "Envelope" ||
        soapDom.DocumentElement.NamespaceURI != nsmgr.LookupNamespace("soap12"))
      {
        throw new ArgumentException("soapDom is not soap:Envelope");
      }

      // Declares the prefixes once on the envelope so that descendants created with them need no
      // declarations of their own when serialized.
      soapDom.DocumentElement.SetAttribute("xmlns:wsa200408", "http://schemas.xmlsoap.org/ws/2004/08/addressing");
      soapDom.DocumentElement.SetAttribute("xmlns:wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
      soapDom.DocumentElement.SetAttribute("xmlns:wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
      soapDom.DocumentElement.SetAttribute("xmlns:xenc", "http://www.w3.org/2001/04/xmlenc#");

      // The IDs gathered here are the elements handed to _GetSignature; the body's ID is added
      // below.
      List<string> elementsToSign = new List<string>();
      _GenerateSoapHeader(soapDom, elementsToSign, "wsa200408");
      _GenerateAdditionalElements(soapDom, signingCert, elementsToSign);

      XmlNode soapBody = null;

      // Only a direct child of the envelope, in the envelope's own namespace, counts as the body.
      foreach (XmlNode node in soapDom.DocumentElement.ChildNodes)
      {
        if (node.LocalName == "Body" && node.NamespaceURI == soapDom.DocumentElement.NamespaceURI)
        {
          soapBody = node;
          break;
        }
      }
      if (soapBody == null)
      {
        throw new ArgumentException("soapDom doesn't contain soap:Body");
      }

      // A fresh GUID-based ID on each call keeps the body's wsu:Id distinct from the other signed
      // IDs.
      string soapBodyId = PREFIX_ELEMENT_ID + Guid.NewGuid().ToString();
      elementsToSign.Add(soapBodyId);

      XmlAttribute soapBodyIdAttribute = soapDom.CreateAttribute("wsu", "Id", nsmgr.LookupNamespace("wsu"));
      soapBodyIdAttribute.InnerText = soapBodyId;
      soapBody.Attributes.Append(soapBodyIdAttribute);
      // The signature element is produced while the body still holds plaintext, so anything it
      // covers reflects the unencrypted content.
      XmlElement signature = _GetSignature(soapDom, signingCert, elementsToSign);
      if (encryptionCert != null)
        _PerformEncryption(soapDom, encryptionCert);
      // Appended after _PerformEncryption has added the EncryptedKey, so the Signature ends up
      // after it in the Security header.
      soapDom.SelectSingleNode(_SecurityElementSoap12, nsmgr).AppendChild(signature);
    }

    /// <summary>
    /// Resolves the signer's certificate from a SecurityTokenReference. It returns null when the
    /// reference or its target is absent.
    /// </summary>
    protected override X509Certificate2 _GetCertificateByKeyInfo(XmlDocument soapDom, SignedXml signed, XmlElement keyInfo)
    {
      XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);
      XmlNode certNode = keyInfo.SelectSingleNode("./wsse:SecurityTokenReference/wsse:Reference/@URI", nsmgr);
      if (certNode == null)
      {
        return null;
      }
      // Drops the leading '#'; for example, "#SecurityToken-x" becomes "SecurityToken-x".
      string certId = certNode.InnerText.Substring(1);
      // When signed is a SignedXmlWithId, the ID is matched against wsu:Id attributes, which is
      // how the BinarySecurityToken is labelled.
      XmlNode certValue = signed.GetIdElement(soapDom, certId);
      if (certValue == null)
      {
        return null;
      }
      // The token text is the base64 DER certificate written by _GenerateAdditionalElements.
      return new X509Certificate2(Convert.FromBase64String(certValue.InnerText));
    }

    /// <summary>
    /// Adds the signing certificate as a BinarySecurityToken and records its new wsu:Id in
    /// _BinarySecurityTokenId. The signedElementIDs list is not changed.
    /// </summary>
    protected override void _GenerateAdditionalElements(XmlDocument soapDom, X509Certificate2 signingCert, List<string> signedElementIDs)
    {
      XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);
      string rawData = Convert.ToBase64String(signingCert.GetRawCertData());

      XmlElement e = soapDom.CreateElement("wsse:BinarySecurityToken", nsmgr.LookupNamespace("wsse"));
      e.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
      e.SetAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
      _BinarySecurityTokenId = PREFIX_SEC_TOKEN + Guid.NewGuid().ToString();
      XmlAttribute attr = soapDom.CreateAttribute("wsu", "Id", nsmgr.LookupNamespace("wsu"));
      attr.InnerText = _BinarySecurityTokenId;
      e.Attributes.Append(attr);
      e.InnerText = rawData;
      // Expects the Security header to exist already; if it doesn't, SelectSingleNode returns null
      // and AppendChild fails.
      soapDom.SelectSingleNode(_SecurityElementSoap12, nsmgr).AppendChild(e);
    }

    /// <summary>
    /// The URI is built from _BinarySecurityTokenId, so this must run after
    /// _GenerateAdditionalElements. Before that, the field is null and the URI is just "#".
    /// </summary>
    protected override XmlElement _SecurityTokenReference(XmlDocument soapDom, X509Certificate2 cert)
    {
      XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);
      XmlElement reference = soapDom.CreateElement("wsse:Reference", nsmgr.LookupNamespace("wsse"));
      reference.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
      reference.SetAttribute("URI", "#" + _BinarySecurityTokenId);
      return reference;
    }

    /// <summary>
    /// Encrypts the body's first child element with a fresh TripleDES key. The key is wrapped with
    /// the recipient's RSA public key into an EncryptedKey in the Security header, which refers to
    /// the EncryptedData by its Id.
    /// </summary>
    private void _PerformEncryption(XmlDocument soapDom, X509Certificate2 encryptionCert)
    {
      XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);
      //3 encrypt body of soap-message
      XmlElement elementToEncrypt = soapDom.GetElementsByTagName("Body", "http://www.w3.org/2003/05/soap-envelope")[0].FirstChild as XmlElement;
      // A body whose first child is whitespace or text gives null here and is rejected.
      if (elementToEncrypt == null)
      {
        throw new XmlException("The specified element was not found");
      }
      //3.1 create a random symmetric key
      TripleDESCryptoServiceProvider tDESkey = new TripleDESCryptoServiceProvider();
      // DecryptSoapData sets the same mode and padding when it rebuilds this key.
      tDESkey.Mode = CipherMode.ECB;
      tDESkey.Padding = PaddingMode.PKCS7;

      try
      {
        //3.2 create encrypted data
        EncryptedXml encXml = new EncryptedXml();
        // Passing false encrypts the whole element, tags included, not just its content.
        Byte[] encryptedElement = encXml.EncryptData(elementToEncrypt, tDESkey, false);
        EncryptedData edElement = new EncryptedData();
        edElement.Type = EncryptedXml.XmlEncElementContentUrl;
        // This Id is what the EncryptedKey's DataReference points to and what DecryptSoapData
        // looks up.
        string id = PREFIX_ELEMENT_ID + Guid.NewGuid().ToString();
        edElement.Id = id;
        edElement.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncTripleDESUrl);
        //3.3 create encrypted key
        EncryptedKey ek = new EncryptedKey();
        // useOAEP false selects RSA PKCS#1 v1.5 padding, which matches the XmlEncRSA15Url method
        // declared below.
        Byte[] encryptedKey = EncryptedXml.EncryptKey(
            tDESkey.Key,
          encryptionCert.PublicKey.Key as RSA, false);
        ek.CipherData = new CipherData(encryptedKey);
        ek.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url);
        //SpecifyChilds 3.3
        DataReference dr = new DataReference();
        dr.Uri = "#" + id;
        ek.AddReference(dr);
        // Embeds the recipient certificate so the receiver can tell which private key unwraps the
        // symmetric key.
        KeyInfoX509Data keyInfoData = new KeyInfoX509Data(encryptionCert);
        ek.KeyInfo.AddClause(keyInfoData);

        //3.4 embed encrypted key to encryptedData element
        KeyInfoEncryptedKey keyInfoEncryptedKey = new KeyInfoEncryptedKey(ek);
        // ImportNode is needed because GetXml builds the element in a separate XmlDocument.
        XmlNode root = soapDom.ImportNode(keyInfoEncryptedKey.GetXml(), true);
        soapDom.SelectSingleNode(_SecurityElementSoap12, nsmgr).AppendChild(root);
        edElement.CipherData.CipherValue = encryptedElement;
        //3.5 replace the element with encrytpedDataElement
        EncryptedXml.ReplaceElement(elementToEncrypt, edElement, false);
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        // Clear wipes the key material whether encryption succeeded or threw.
        if (tDESkey != null)
        {
          tDESkey.Clear();
        }
      }
    }

    /// <summary>
    /// For each EncryptedKey, unwraps the symmetric key and decrypts every EncryptedData it
    /// references, replacing each one in place with the plaintext XML. A document with no
    /// EncryptedKey is left unchanged.
    /// </summary>
    public void DecryptSoapData(XmlDocument soapDom)
    {
      EncryptedXml encryptedXml = new EncryptedXml(soapDom);
      XmlNamespaceManager namespaceManager = new XmlNamespaceManager(soapDom.NameTable);
      namespaceManager.AddNamespace("enc", "http://www.w3.org/2001/04/xmlenc#");

      try
      {
        Ds.EncryptedKey encryptedKey = new Ds.EncryptedKey();
        // Searches the whole document, not only the Security header.
        XmlNodeList xmlNodelist = soapDom.SelectNodes("//enc:EncryptedKey", namespaceManager);

        if (xmlNodelist != null)
        {
          foreach (XmlNode element in xmlNodelist)
          {
            // The same EncryptedKey object is reused; LoadXml overwrites its state from each
            // element in turn.
            encryptedKey.LoadXml((XmlElement)element);
            // The library unwraps the key with an RSA private key it resolves from the
            // EncryptedKey's KeyInfo, which holds the X509 data added during encryption.
            byte[] key = encryptedXml.DecryptEncryptedKey(encryptedKey);
            TripleDESCryptoServiceProvider tripleDESkey = new TripleDESCryptoServiceProvider();
            tripleDESkey.Key = key;
            tripleDESkey.Mode = CipherMode.ECB;
            tripleDESkey.Padding = PaddingMode.PKCS7;

            /* Decrypt the data */

            if ((encryptedKey.ReferenceList != null && encryptedKey.ReferenceList.Count > 0))
            {
              // Each DataReference names one EncryptedData element that this key decrypts.
              foreach (EncryptedReference encryptedReference in encryptedKey.ReferenceList)
              {
                string id = encryptedReference.Uri.TrimStart('#');
                // EncryptedXml's lookup matches plain Id attributes, which is how
                // _PerformEncryption labels EncryptedData.
                XmlElement encryptedElement = encryptedXml.GetIdElement(soapDom, id);
                EncryptedData encData = new EncryptedData();
                encData.LoadXml(encryptedElement);
                if (tripleDESkey == null)
                {
                  throw new CryptographicException("Error");
                }

                byte[] decryptedData = encryptedXml.DecryptData(encData, tripleDESkey);

                // Parses the decrypted bytes as XML and swaps them in for the EncryptedData
                // element.
                encryptedXml.ReplaceData(encryptedElement, decryptedData);
              }
            }
            if (null != tripleDESkey)
            {
              tripleDESkey.Clear();
            }

          }
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Returns None when there is no signature, and Invalid when the cryptographic check fails.
    /// Structural problems throw instead: non-local or unresolved references, disallowed
    /// transforms, misplaced or duplicate addressing headers, an expired Timestamp, an unsigned
    /// body or a missing certificate. As side effects, it sets IncludeOptions and the Action, To,
    /// From and ReplyTo values taken from the signed headers.
    /// </summary>
    public SignatureState VerifySignature(XmlDocument soapDom, out X509Certificate2 cert)
    {
      if (soapDom == null) throw new ArgumentNullException("soapDom");

      XmlNamespaceManager nsmgr = _GetSoapNamespaces(soapDom.NameTable);
      if (soapDom.DocumentElement.LocalName != "Envelope" ||
        soapDom.DocumentElement.NamespaceURI != nsmgr.LookupNamespace("soap12"))
      {
        throw new ArgumentException("soapDom is not soap:Envelope");
      }

      // With no Signature element, cert is set to null and the method returns None without further
      // checks.
      XmlElement signature = soapDom.SelectSingleNode(_SignatureElementSoap12, nsmgr) as XmlElement;
      if (signature == null)
      {
        cert = null;
        return SignatureState.None;
      }

      // SignedXmlWithId makes references resolve by wsu:Id.
      SignedXmlWithId signed = new SignedXmlWithId(soapDom);
      signed.LoadXml(signature);

      // handle references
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
      {
        throw new ApplicationException("soap:Header not found!");
      }

      bool signedBody = false;
      // Reset so that flags from an earlier call cannot cause false duplicate errors or report
      // headers that this message didn't sign.
      IncludeOptions = SignatureIncludeOptions.None;
      foreach (Reference reference in signed.SignedInfo.References)
      {
        _TestTransformIsAllowed(reference.TransformChain);

        string uri = reference.Uri;
        if (uri.Length < 1 || uri[0] != '#')
        {
          throw new ApplicationException("Only local references allowed!");
        }

        string refId = uri.Substring(1);
        XmlElement referencedElement = signed.GetIdElement(soapDom, refId);
        if (referencedElement == null)
        {
          throw new ApplicationException("Element not found: " + refId);
        }
        if (referencedElement.NamespaceURI == soapDom.DocumentElement.NamespaceURI &&
          referencedElement.LocalName == "Body")
        {
          // A signed Body that is not directly under the envelope is rejected, so a signed copy
          // placed elsewhere cannot be passed off as the real body.
          if (referencedElement.ParentNode != soapDom.DocumentElement)
          {
            throw new ApplicationException("Wrong parent of soap:Body!");
          }
          signedBody = true;
        }
        else if (referencedElement.NamespaceURI == nsmgr.LookupNamespace("wsa200408"))
        {
          // Addressing elements count only as direct children of the soap:Header found above.
          if (referencedElement.ParentNode != soapHeader)
          {
            throw new ApplicationException("Wrong parent of wsa:" + referencedElement.LocalName + "!");
          }
          switch (referencedElement.LocalName)
          {
            case "Action":
              if ((IncludeOptions & SignatureIncludeOptions.Action) == SignatureIncludeOptions.Action)
              {
                throw new ApplicationException("Duplicate wsa:" + referencedElement.LocalName + "!");
              }
              IncludeOptions |= SignatureIncludeOptions.Action;
              Action = referencedElement.InnerText;
              break;
            // MessageID is flagged as signed, but its text is not stored.
            case "MessageID":
              if ((IncludeOptions & SignatureIncludeOptions.MessageId) == SignatureIncludeOptions.MessageId)
              {
                throw new ApplicationException("Duplicate wsa:" + referencedElement.LocalName + "!");
              }
              IncludeOptions |= SignatureIncludeOptions.MessageId;
              break;
            case "To":
              if ((IncludeOptions & SignatureIncludeOptions.To) == SignatureIncludeOptions.To)
              {
                throw new ApplicationException("Duplicate wsa:" + referencedElement.LocalName + "!");
              }
              IncludeOptions |= SignatureIncludeOptions.To;
              To = referencedElement.InnerText;
              break;
            case "From":
              if ((IncludeOptions & SignatureIncludeOptions.From) == SignatureIncludeOptions.From)
              {
                throw new ApplicationException("Duplicate wsa:" + referencedElement.LocalName + "!");
              }
              IncludeOptions |= SignatureIncludeOptions.From;
              From = referencedElement.InnerText;
              break;
            case "ReplyTo":
              if ((IncludeOptions & SignatureIncludeOptions.ReplyTo) == SignatureIncludeOptions.ReplyTo)
              {
                throw new ApplicationException("Duplicate wsa:" + referencedElement.LocalName + "!");
              }
              IncludeOptions |= SignatureIncludeOptions.ReplyTo;
              ReplyTo = referencedElement.InnerText;
              break;
            // RelatesTo and FaultTo are accepted without a flag, so repeats of them are not
            // rejected.
            case "RelatesTo":
            case "FaultTo":
              break;
          }
        }
        else
        {
          // References to elements in other namespaces pass without checks, apart from a
          // wsu:Timestamp.
          if (referencedElement.NamespaceURI == nsmgr.LookupNamespace("wsu") &&
            referencedElement.LocalName == "Timestamp")
          {
            // The Timestamp must be a sibling of the Signature, which means it sits in the same
            // Security header.
            if (referencedElement.ParentNode != signature.ParentNode)
            {
              throw new ApplicationException("Wrong parent of wsu:" + referencedElement.LocalName + "!");
            }
            if ((IncludeOptions & SignatureIncludeOptions.Timestamp) == SignatureIncludeOptions.Timestamp)
            {
              throw new ApplicationException("Duplicate wsu:" + referencedElement.LocalName + "!");
            }
            XmlNode expires = referencedElement.SelectSingleNode("wsu:Expires", nsmgr);
            // Expires is read as UTC and compared with the current UTC time; a Timestamp without
            // Expires is never treated as expired.
            if (expires != null && XmlConvert.ToDateTime(expires.InnerText, XmlDateTimeSerializationMode.Utc) < DateTime.UtcNow)
            {
              throw new ApplicationException("Expired wsu:" + referencedElement.LocalName + "!");
            }
            IncludeOptions |= SignatureIncludeOptions.Timestamp;
          }
        }
      }
      if (!signedBody)
      {
        throw new ApplicationException("soap:Body is not signed!");
      }
      // The certificate comes from the Signature's KeyInfo through _GetCertificateByKeyInfo.
      XmlElement keyInfo = signed.Signature.KeyInfo.GetXml();
      cert = _GetCertificateByKeyInfo(soapDom, signed, keyInfo);

      if (cert == null)
      {
        throw new Exception("Cannot find certificate!");
      }

      // The references were checked above; the digests and signature value are checked here
      // against the certificate's public key.
      bool ok = signed.CheckSignature(cert.PublicKey.Key);
      if (!ok)
      {
        return SignatureState.Invalid;
      }
      return SignatureState.Valid;
    }

    /// <summary>
    /// Only the four canonicalization transforms are allowed; any other transform throws. An empty
    /// chain passes.
    /// </summary>
    private void _TestTransformIsAllowed(TransformChain chain)
    {
      foreach (Transform transform in chain)
      {
        string alg = transform.Algorithm;
        switch (alg)
        {
          case SignedXml.XmlDsigExcC14NTransformUrl:
          case SignedXml.XmlDsigExcC14NWithCommentsTransformUrl:
          case SignedXml.XmlDsigC14NTransformUrl:
          case SignedXml.XmlDsigC14NWithCommentsTransformUrl:
            break;
          default:
            throw new ApplicationException("Disallowed transform: " + alg);
        }
      }
    }
  }
}
