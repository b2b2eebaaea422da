/*
 * Registers two extra algorithm URIs with CryptoConfig by writing into its non-public name table
 * through reflection, so that signed XML can resolve RSA with SHA-256 and the package relationship
 * transform by name. Registration runs once, from the static class's type initializer, which any
 * call to Init triggers. The signature description then hands out SHA-256 PKCS#1 formatters and
 * deformatters for a given key. The transform keeps the parsed input document and the loaded id
 * list as instance state, so LoadInnerXml and LoadInput must both run before GetOutput filters the
 * document.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;



namespace Norvatec.Crypto.SoapSec
{
    internal static class AdditionalCryptoAlgorithms
    {
        /// <summary>
        /// Any exception from registration is discarded, so the type initializer never fails. An
        /// example is a name already in the table, which makes Hashtable.Add throw. If the first
        /// Add succeeds and the second throws, only the first algorithm stays registered.
        /// </summary>
        static AdditionalCryptoAlgorithms()
        {
            try
            {
                InjectAdditionalModules();
            }
            catch
            {
            }
        }

        private static bool InjectAdditionalModules()
        {
            Type tCryptoConfig = typeof(CryptoConfig);
            CryptoConfig.CreateFromName("123456789");

            // If the property value is not a Hashtable, nothing is registered and the method
            // returns false.
            PropertyInfo propertyInfoDefaultNameHt = tCryptoConfig.GetProperty("DefaultNameHT", BindingFlags.NonPublic | BindingFlags.Static);
            Hashtable defaultNameHt = propertyInfoDefaultNameHt.GetValue(null, BindingFlags.NonPublic | BindingFlags.Static, null, null, System.Globalization.CultureInfo.InvariantCulture) as Hashtable;
            if (defaultNameHt != null)
            {
                // Maps each URI to a type, so CryptoConfig.CreateFromName with that URI constructs
                // the class; SignedXml looks up signature methods and transforms this way.
                defaultNameHt.Add("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", typeof(RsaPKCS1Sha256SignatureDescription));
                defaultNameHt.Add("http://schemas.openxmlformats.org/package/2006/RelationshipTransform", typeof(RelationshipTransform));
                return true;
            }
            return false;
        }

        /// <summary>
        ///  Init the class.
        /// </summary>
        public static void Init()
        {
        }
    }

    public class RsaPKCS1Sha256SignatureDescription : SignatureDescription
    {
        public RsaPKCS1Sha256SignatureDescription()
        {
            // These are type names that CryptoConfig can resolve; CreateFormatter and
            // CreateDeformatter build their objects from the last two.
            KeyAlgorithm = "System.Security.Cryptography.RSACryptoServiceProvider";
            DigestAlgorithm = "System.Security.Cryptography.SHA256Managed";
            FormatterAlgorithm = "System.Security.Cryptography.RSAPKCS1SignatureFormatter";
            DeformatterAlgorithm = "System.Security.Cryptography.RSAPKCS1SignatureDeformatter";
        }

        public const string ALGORITHM_NAME = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            // Builds the PKCS#1 deformatter from its type name, gives it the key and sets its hash
            // to SHA-256, so verification checks a SHA-256 digest.
            AsymmetricSignatureDeformatter item = (AsymmetricSignatureDeformatter)CryptoConfig.CreateFromName(DeformatterAlgorithm);
            item.SetKey(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            // Same steps as CreateDeformatter, producing the signing side.
            AsymmetricSignatureFormatter item = (AsymmetricSignatureFormatter)CryptoConfig.CreateFromName(FormatterAlgorithm);
            item.SetKey(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }
    }

    /// <summary>
    /// Accepts a stream or XmlDocument and outputs that same XmlDocument, reduced to the
    /// Relationship elements whose Id was listed in the transform's parameters.
    /// </summary>
    public class RelationshipTransform : Transform
    {
        #region Static Public Fields

        public const string ALGORITHM_NAME = "http://schemas.openxmlformats.org/package/2006/RelationshipTransform";
        #endregion

        #region Static Vars

        private static string MDSSI_NS = "http://schemas.openxmlformats.org/package/2006/digital-signature";

        private static string RELATIONSHIPS_NS = "http://schemas.openxmlformats.org/package/2006/relationships";
        #endregion

        #region Vars

        private Type[] _inputTypes;

        private Type[] _outputTypes;

        /// <summary>
        /// SourceId values in load order; GetInnerXml writes them back in this order, while
        /// GetTransformParams returns a sorted copy.
        /// </summary>
        private List<string> _sourceIds;

        private XmlDocument _inputDocument;
        #endregion

        #region Constructors

        public RelationshipTransform()
            : base()
        {
            _inputTypes = new Type[] { typeof(Stream), typeof(XmlDocument) };
            _outputTypes = new Type[] { typeof(XmlDocument) };
            Algorithm = ALGORITHM_NAME;
            _sourceIds = new List<string>();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Rebuilds the parameters from _sourceIds as one mdssi:RelationshipReference per id under
        /// a temporary Transform element, and returns that element's children; with no ids the list
        /// is empty.
        /// </summary>
        protected override XmlNodeList GetInnerXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement xml = doc.CreateElement("Transform", "http://www.w3.org/2000/09/xmldsig#");
            xml.SetAttribute("xmlns:mdssi", MDSSI_NS);
            doc.AppendChild(xml);
            foreach (string id in _sourceIds)
            {
                XmlElement child = doc.CreateElement("mdssi", "RelationshipReference", MDSSI_NS);
                child.SetAttribute("SourceId", id);
                xml.AppendChild(child);
            }
            return xml.ChildNodes;
        }

        public override void LoadInnerXml(XmlNodeList nodeList)
        {
            if (nodeList == null)
            {
                throw new CryptographicException("Unspecified parameters for RelationshipTransform");
            }

            bool IdFound = false;

            foreach (XmlNode node in nodeList)
            {
                XmlElement xel = node as XmlElement;
                // Only RelationshipReference elements in the mdssi namespace count; other nodes
                // are skipped. Ids are appended to any already loaded, so two calls accumulate
                // both sets, duplicates included.
                if (xel != null && xel.LocalName == "RelationshipReference" && xel.NamespaceURI == MDSSI_NS)
                {
                    foreach (XmlAttribute attr in xel.Attributes)
                    {
                        // Only the first attribute whose qualified name is SourceId is taken from
                        // each element.
                        if (attr.Name == "SourceId")
                        {
                            IdFound = true;
                            _sourceIds.Add(attr.Value);
                            break;
                        }
                    }
                }
            }
            // Throws when no element supplied an id, which includes an empty node list.
            if (!IdFound)
            {
                throw new CryptographicException("Unspecified parameters for RelationshipTransform");
            }
        }

        public override object GetOutput(Type type)
        {
            // Only XmlDocument output is supported; any other requested type throws.
            if (type != typeof(XmlDocument))
                throw new ArgumentException("type");

            return (XmlDocument)GetOutput();
        }

        public override object GetOutput()
        {
            // Returns null until LoadInput has supplied a document.
            if (_inputDocument == null) 
                return null;

            XmlNode root = _inputDocument.DocumentElement;
            // A document whose root is not Relationships in the relationships namespace is
            // returned untouched; otherwise the input document itself is changed, not a copy.
            if (root.LocalName == "Relationships" && root.NamespaceURI == RELATIONSHIPS_NS)
            {
                // Remove all child elements, and put copies
                // we remove it so we can keep only those elements in _sourceIds list from the xmlDocument
                List<XmlNode> elements = new List<XmlNode>();
                // Children are copied into a list first because removing them while enumerating
                // ChildNodes would skip nodes.
                foreach (XmlNode node in root.ChildNodes)
                    elements.Add(node);

                for (int i = 0; i < elements.Count; i++)
                {
                    XmlNode child = elements[i];
                    // Every child is detached; only those that pass the checks below stay in the
                    // list and are appended again, so whitespace, comments and other elements are
                    // dropped.
                    root.RemoveChild(child);

                    if ((child.NodeType != XmlNodeType.Element) || (child.LocalName != "Relationship") || (child.NamespaceURI != RELATIONSHIPS_NS))
                    {
                        // Removing at i and then decrementing i keeps the index on the next
                        // unvisited node.
                        elements.RemoveAt(i);
                        --i;
                        continue;
                    }

                    // verifying _sourceIds in xmlDocument
                    XmlAttribute attrID = child.Attributes["Id"];
                    string id = attrID != null ? attrID.Value : null;
                    // A Relationship with no Id, or with an Id not in _sourceIds, is dropped. For
                    // example, with ids rId1 and rId3 loaded, an rId2 element is removed.
                    if (id == null || !_sourceIds.Contains(id))
                    {
                        elements.RemoveAt(i);
                        --i;
                        continue;
                    }

                    // In case of a detached signature, the Relationship elements do not specify the TargetMode.
                    // When verifying, we add it.
                    if (child.Attributes["TargetMode"] == null) 
                        ((XmlElement)child).SetAttribute("TargetMode", "Internal");
                }

                // sort elements by Id
                elements.Sort(CompareRelationshipIds);
                // Copy the child nodes back in
                foreach (XmlNode child in elements)
                    root.AppendChild(child);
            }
            // This is the same instance that was passed to LoadInput or parsed there, now filtered
            // and reordered.
            return _inputDocument;
        }

        public override void LoadInput(Object obj)
        {
            // Inputs other than a Stream or XmlDocument are ignored and leave any earlier input in
            // place.
            if (obj is Stream)
            {
                XmlDocument d = new XmlDocument();
                // Whitespace text nodes are kept as loaded, and with no resolver, external
                // resources referenced by the part are not fetched.
                d.PreserveWhitespace = true;
                d.XmlResolver = null;
                d.Load((Stream)obj);
                _inputDocument = d;
            }
            else if (obj is XmlDocument)
            {
                _inputDocument = (XmlDocument)obj;
            }
        }
        #endregion

        #region Virtual Public Methods
        public override Type[] InputTypes
        {
            get
            {
                // The stored array itself is returned, so a caller that changes it changes what
                // this instance reports.
                return _inputTypes;
            }
        }

        public override Type[] OutputTypes
        {
            get
            {
                return _outputTypes;
            }
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// Assumes both nodes carry an Id, which GetOutput ensures by dropping any without one. The
        /// invariant-culture order is not numeric, so rId10 sorts before rId2 because '1' precedes
        /// '2'.
        /// </summary>
        private static int CompareRelationshipIds(XmlNode x, XmlNode y)
        {
            string id1 = x.Attributes["Id"].Value;
            string id2 = y.Attributes["Id"].Value;
            return string.Compare(id1, id2, StringComparison.InvariantCulture);
        }
        #endregion

        internal List<string> GetTransformParams() 
        {
            // Sorts a copy, so the stored order that GetInnerXml uses is left unchanged.
            List<string> result = new List<string>(_sourceIds);
            result.Sort(StringComparer.InvariantCulture);
            return result;
        }
    }
}
