// Stand-in for the customised iTextSharp 4.1 PDF library (no registry serves it): own code written
// from the callers in src/PdfSigner.cs and src/PdfVerify.cs, only the members they call.
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;

namespace iTextSharp.text.pdf
{
    /// <summary>The XFA template of a form: /XFA is one stream or an array of packet names and streams.</summary>
    public class XfaForm
    {
        internal XfaForm(PdfDictionary acroForm)
        {
            PdfObject xfa = acroForm == null ? null : acroForm.GetDirect("XFA");
            MemoryStream xml = new MemoryStream();
            PdfArray packets = xfa as PdfArray;
            if (packets != null)
            {
                for (int i = 0; i + 1 < packets.Size; i += 2)
                {
                    PdfStream packet = PdfReader.GetPdfObjectRelease(packets[i + 1]) as PdfStream;
                    if (packet != null)
                        xml.Write(packet.GetDecodedBytes());
                }
            }
            else if (xfa is PdfStream)
            {
                xml.Write(((PdfStream)xfa).GetDecodedBytes());
            }
            if (xml.Length == 0)
                return;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<xfa>" + Encoding.UTF8.GetString(xml.ToArray()).Replace("<?xml", "<?ignore") + "</xfa>");
            XmlNode template = doc.SelectSingleNode("//*[local-name()='template']");
            if (template != null)
                TemplateSom = new Xml2SomTemplate(template);
        }

        public Xml2SomTemplate TemplateSom { get; private set; }

        public class Xml2SomTemplate
        {
            private readonly Hashtable _Name2Node = new Hashtable();

            internal Xml2SomTemplate(XmlNode template)
            {
                Add(template, null);
            }

            /// <summary>Field name (names of the enclosing subforms joined by '.') -> its field element.</summary>
            public Hashtable Name2Node
            {
                get { return _Name2Node; }
            }

            private void Add(XmlNode node, string path)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    XmlAttribute name = child.Attributes == null ? null : child.Attributes["name"];
                    string childPath = path;
                    if (name != null && (child.LocalName == "subform" || child.LocalName == "field"))
                        childPath = path == null ? name.Value : path + "." + name.Value;
                    if (child.LocalName == "field" && name != null)
                        _Name2Node[childPath] = child;
                    else
                        Add(child, childPath);
                }
            }
        }
    }
}
