using System.Security.Cryptography.Xml;
using System.Xml;

namespace Norvatec.Crypto.SoapSec
{
  /// <summary>
  /// Custom signed xml class to integrate xml ids as defined in ws-security. Uses the wsu:Id
  /// attribute as <c>xml:id</c> definition.
  /// </summary>
  public class SignedXmlWithId : SignedXml
  {
    public SignedXmlWithId(XmlDocument xml)
      : base(xml)
    {
    }

    public SignedXmlWithId(XmlElement xmlElement)
      : base(xmlElement)
    {
    }

    public override XmlElement GetIdElement(XmlDocument doc, string id)
    {
      if (doc == null)
        return null;

      XmlNamespaceManager nsManager = new XmlNamespaceManager(doc.NameTable);
      nsManager.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
      XmlElement elem = doc.SelectSingleNode("//*[@wsu:Id=" + VerifyHelper.EscapeXPathStringLiteral(id) + "]", nsManager) as XmlElement;

      return elem;
    }
  }
}
