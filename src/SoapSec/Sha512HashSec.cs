/*
 * Binds a SOAP body to a password with a digest token. The body is canonicalized in a document of
 * its own, then SHA-512 is computed over the canonical bytes followed by the password hash bytes.
 * AppendVokoHash stores the result in base64 in a Token element in the header, and VerifyVokoHash
 * computes it again and compares strings. The password hash is either the SHA-1 of the UTF-8
 * password or a base64 value that the caller supplies.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace Norvatec.Crypto.SoapSec
{
  public class Sha512HashSec
  {
    /// <summary>
    /// Namespace of the Token element, used when writing it and when matching it.
    /// </summary>
    private const string VOKO_WSS_NAMESPACE = "http://www.norvatec.eu/vOKO/v0200/wss";

    /// <summary>
    /// Produces the 20-byte SHA-1 digest of the password's UTF-8 bytes.
    /// </summary>
    public static byte[] CreatePasswordHash(string password)
    {
      if (password == null) throw new ArgumentNullException("password");

      byte[] buffer = Encoding.UTF8.GetBytes(password);
      HashAlgorithm sha1 = SHA1.Create();
      byte[] hashValue = sha1.ComputeHash(buffer);
      return hashValue;
    }

    /// <summary>
    /// A non-empty PwdPlain takes precedence; otherwise PwdHash must be base64 of the hash bytes.
    /// Returns the same document, changed in place.
    /// </summary>
    public static XmlDocument GenHash(XmlDocument xmldoc, string PwdHash, string PwdPlain)
    {
      byte[] pwdBytes;

      if (PwdPlain != null && PwdPlain.Length > 0)
        pwdBytes = CreatePasswordHash(PwdPlain);
      else
        pwdBytes = Convert.FromBase64String(PwdHash);

      AppendVokoHash(xmldoc, pwdBytes);
      return xmldoc;
    }

    /// <summary>
    /// Only direct children of the header are searched, and the first match is returned.
    /// </summary>
    public static XmlNode GetWssTokenElement(XmlNode soapHeader)
    {
      foreach (XmlNode node in soapHeader.ChildNodes)
      {
        if (node.LocalName == "Token" && node.NamespaceURI == VOKO_WSS_NAMESPACE)
        {
          return node;
        }
      }

      return null;
    }

    /// <summary>
    /// Creates the header and the Token element when they are missing, and otherwise reuses them,
    /// so calling this again overwrites the previous token.
    /// </summary>
    public static void AppendVokoHash(XmlDocument soapDom, byte[] passwordHash)
    {
      if (soapDom == null) throw new ArgumentNullException("soapDom");
      if (passwordHash == null) throw new ArgumentNullException("passwordHash");
      if (soapDom.DocumentElement == null) throw new ArgumentException("soapDom doesn't have any root element");
      if (soapDom.DocumentElement.LocalName != "Envelope") throw new ArgumentException("soapDom is not soap:Envelope");

      string soapNamespace = soapDom.DocumentElement.NamespaceURI;
      XmlElement soapHeader = null;
      XmlElement soapBody = null;
      foreach (XmlNode node in soapDom.DocumentElement.ChildNodes)
      {
        if (node.LocalName == "Header" && node.NamespaceURI == soapNamespace)
        {
          soapHeader = node as XmlElement;
        }
        else if (node.LocalName == "Body" && node.NamespaceURI == soapNamespace)
        {
          soapBody = node as XmlElement;
        }
      }
      if (soapBody == null) throw new ArgumentException("soapDom doesn't contain soap:Body");

      byte[] hashValue = GenerateVokoToken(soapBody, passwordHash);

      if (soapHeader == null)
      {
        // The new header uses the envelope's own prefix and namespace and is prepended so that it
        // comes before the Body.
        soapHeader = soapDom.CreateElement(soapDom.DocumentElement.Prefix, "Header", soapDom.DocumentElement.NamespaceURI);
        soapDom.DocumentElement.PrependChild(soapHeader);
      }
      XmlNode tokenElement = GetWssTokenElement(soapHeader);
      if (tokenElement == null)
      {
        tokenElement = soapHeader.AppendChild(soapDom.CreateElement("vOKO-wss", "Token", VOKO_WSS_NAMESPACE));
      }
      // Append replaces an existing attribute of the same name, so repeated calls leave a single
      // type attribute.
      tokenElement.Attributes.Append(soapDom.CreateAttribute("type")).InnerText = "A01";
      tokenElement.InnerText = Convert.ToBase64String(hashValue);
    }

    /// <summary>
    /// A message with no Token is reported as None even if it has no Body.
    /// </summary>
    public static SignatureState VerifyVokoHash(XmlDocument soapDom, byte[] passwordHash)
    {
      if (soapDom == null) throw new ArgumentNullException("soapDom");
      if (passwordHash == null) throw new ArgumentNullException("passwordHash");
      if (soapDom.DocumentElement == null) throw new ArgumentException("soapDom doesn't have any root element");
      if (soapDom.DocumentElement.LocalName != "Envelope") throw new ArgumentException("soapDom is not soap:Envelope");

      string soapNamespace = soapDom.DocumentElement.NamespaceURI;
      string tokenValue = null;
      XmlElement soapBody = null;
      foreach (XmlNode node in soapDom.DocumentElement.ChildNodes)
      {
        if (node.LocalName == "Header" && node.NamespaceURI == soapNamespace)
        {
          XmlNode tokenElement = GetWssTokenElement(node);
          if (tokenElement != null)
          {
            tokenValue = tokenElement.InnerText;
          }
        }
        else if (node.LocalName == "Body" && node.NamespaceURI == soapNamespace)
        {
          soapBody = node as XmlElement;
        }
      }
      if (tokenValue == null)
      {
        return SignatureState.None;
      }
      if (soapBody == null) throw new ArgumentException("soapDom doesn't contain soap:Body");

      byte[] hashValue = GenerateVokoToken(soapBody, passwordHash);

      string b64Value = Convert.ToBase64String(hashValue);
      // The stored and computed values are compared as base64 text, so any extra whitespace in the
      // token makes the result Invalid.
      return tokenValue != b64Value ? SignatureState.Invalid : SignatureState.Valid;
    }

    /// <summary>
    /// Computes SHA-512(C14N(body) || passwordHash).
    /// </summary>
    private static byte[] GenerateVokoToken(XmlElement body, byte[] passwordHash)
    {
      XmlDocument subDom = new XmlDocument();
      // Copying the body into its own document means canonicalization covers the body alone, not
      // its siblings.
      subDom.AppendChild(subDom.ImportNode(body, true));
      System.Security.Cryptography.Xml.XmlDsigC14NTransform c14nTransform = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();
      c14nTransform.LoadInput(subDom);
      Stream c14nStream = (Stream)c14nTransform.GetOutput(typeof(Stream));
      HashAlgorithm sha512 = SHA512.Create();

      byte[] buffer = new byte[4096];
      int currentBytesRead;
      // Hashes the canonical stream in 4096-byte chunks without holding it all in memory.
      while ((currentBytesRead = c14nStream.Read(buffer, 0, buffer.Length)) > 0)
      {
        sha512.TransformBlock(buffer, 0, currentBytesRead, null, 0);
      }
      c14nStream.Close();

      // The password hash is fed as the final block, so it follows the body bytes in the digest.
      sha512.TransformFinalBlock(passwordHash, 0, passwordHash.Length);
      return sha512.Hash;
    }
  }
}
