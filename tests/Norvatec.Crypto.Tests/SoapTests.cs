/*
 * Tests the SOAP security helpers on small SOAP 1.1 and 1.2 envelopes. VokoSoapSec and
 * EncryptedSoapSec sign, and EncryptedSoapSec also encrypts; each message is then reloaded from
 * its OuterXml so verification works on the serialized text, as a receiver would. A verifying
 * instance fills its Action, To, From and IncludeOptions properties from the message it checked.
 * The remaining tests cover Sha512HashSec password tokens, the OPC RelationshipTransform, and the
 * RSA PKCS#1 SHA-256 signature description.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Norvatec.Crypto.SoapSec;
using Xunit;

namespace Norvatec.Crypto.Tests
{
    public class SoapTests
    {
        private const string Soap11 = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><m:Zprava xmlns:m=\"urn:test\">Ahoj</m:Zprava></soap:Body></soap:Envelope>";
        private const string Soap12 = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body><m:Zprava xmlns:m=\"urn:test\">Ahoj</m:Zprava></soap:Body></soap:Envelope>";

        private static XmlDocument Load(string xml)
        {
            // Whitespace is preserved so that a document reloaded from its serialized text keeps
            // the exact node content the signature digests were computed over.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            return doc;
        }

        [Fact]
        public void VokoSoapSecSignsAndVerifies()
        {
            XmlDocument doc = Load(Soap11);
            VokoSoapSec sec = new VokoSoapSec { Action = "urn:akce", To = "urn:adresat", TtlInSeconds = 300, IncludeOptions = SignatureIncludeOptions.Action | SignatureIncludeOptions.To | SignatureIncludeOptions.Timestamp };
            sec.PerformSoapSecurity(doc, TestKeys.Signer);

            VokoSoapSec verifier = new VokoSoapSec();
            X509Certificate2 cert;
            // The helper verifies a fresh parse of the signed XML, not the in-memory document that
            // was signed.
            Assert.Equal(SignatureState.Valid, verifier.VerifySignature(Load(doc.OuterXml), out cert));
            Assert.Equal(TestKeys.Signer.Thumbprint, cert.Thumbprint);
            Assert.Equal("urn:akce", verifier.Action);
            Assert.Equal("urn:adresat", verifier.To);
            Assert.Equal(SignatureIncludeOptions.Action | SignatureIncludeOptions.To | SignatureIncludeOptions.Timestamp, verifier.IncludeOptions);

            // A changed body gives Invalid, while an envelope without security headers gives None
            // rather than Invalid.
            Assert.Equal(SignatureState.Invalid, verifier.VerifySignature(Load(doc.OuterXml.Replace(">Ahoj<", ">Nazdar<")), out cert));
            Assert.Equal(SignatureState.None, verifier.VerifySignature(Load(Soap11), out cert));
            // A root element that is not a SOAP envelope is rejected by both signing and verifying
            // with ArgumentException.
            Assert.Throws<ArgumentException>(() => verifier.VerifySignature(Load("<Zprava/>"), out cert));
            Assert.Throws<ArgumentException>(() => sec.PerformSoapSecurity(Load("<Zprava/>"), TestKeys.Signer));

            XmlDocument expired = Load(Soap11);
            // With a TTL of 0 the timestamp expires at once, and verification throws
            // ApplicationException instead of returning a state.
            new VokoSoapSec { TtlInSeconds = 0, IncludeOptions = SignatureIncludeOptions.Timestamp }.PerformSoapSecurity(expired, TestKeys.Signer);
            Assert.Equal("Expired wsu:Timestamp!", Assert.Throws<ApplicationException>(() => verifier.VerifySignature(expired, out cert)).Message);
        }

        [Fact]
        public void EncryptedSoapSecSignsEncryptsAndDecrypts()
        {
            XmlDocument doc = Load(Soap12);
            EncryptedSoapSec sec = new EncryptedSoapSec { Action = "urn:akce", To = "urn:adresat", From = "urn:odesilatel", IncludeOptions = SignatureIncludeOptions.Addressing };
            // The same certificate is passed in both certificate arguments, so its private key can
            // decrypt the message later.
            sec.PerformSoapSecurity(doc, TestKeys.Signer, TestKeys.Signer);
            XmlNode body = doc.GetElementsByTagName("Body", "http://www.w3.org/2003/05/soap-envelope")[0];
            // The Body keeps its element, but its first child becomes EncryptedData, and the
            // plaintext no longer appears anywhere in the XML.
            Assert.Equal("EncryptedData", body.FirstChild.LocalName);
            Assert.DoesNotContain("Ahoj", doc.OuterXml);

            XmlDocument received = Load(doc.OuterXml);
            // The message is decrypted first; the signature is then checked on the decrypted
            // document and must be Valid.
            sec.DecryptSoapData(received);
            Assert.Equal("Ahoj", received.GetElementsByTagName("Zprava", "urn:test")[0].InnerText);
            X509Certificate2 cert;
            EncryptedSoapSec verifier = new EncryptedSoapSec();
            Assert.Equal(SignatureState.Valid, verifier.VerifySignature(received, out cert));
            Assert.Equal(TestKeys.Signer.Thumbprint, cert.Thumbprint);
            Assert.Equal("urn:akce", verifier.Action);
            Assert.Equal("urn:adresat", verifier.To);
            Assert.Equal("urn:odesilatel", verifier.From);

            // EncryptedSoapSec rejects a SOAP 1.1 envelope, whereas VokoSoapSec signs one.
            Assert.Throws<ArgumentException>(() => new EncryptedSoapSec().PerformSoapSecurity(Load(Soap11), TestKeys.Signer, TestKeys.Signer));

            XmlDocument expired = Load(Soap12);
            // An expired timestamp is rejected the same way after encryption as it is for the
            // plain signed envelope.
            new EncryptedSoapSec { TtlInSeconds = 0, IncludeOptions = SignatureIncludeOptions.Timestamp }.PerformSoapSecurity(expired, TestKeys.Signer, TestKeys.Signer);
            Assert.Equal("Expired wsu:Timestamp!", Assert.Throws<ApplicationException>(() => verifier.VerifySignature(expired, out cert)).Message);
        }

        [Fact]
        public void Sha512HashSecGeneratesAndVerifiesToken()
        {
            // A token is built from the plain password; verification takes the password hash from
            // CreatePasswordHash, not the password itself.
            XmlDocument doc = Sha512HashSec.GenHash(Load(Soap11), null, "heslo");
            Assert.Equal(SignatureState.Valid, Sha512HashSec.VerifyVokoHash(doc, Sha512HashSec.CreatePasswordHash("heslo")));
            Assert.Equal(SignatureState.Invalid, Sha512HashSec.VerifyVokoHash(doc, Sha512HashSec.CreatePasswordHash("jine")));
            Assert.Equal(SignatureState.Invalid, Sha512HashSec.VerifyVokoHash(Load(doc.OuterXml.Replace(">Ahoj<", ">Nazdar<")), Sha512HashSec.CreatePasswordHash("heslo")));
            // An envelope without a token gives None, while a wrong password or a changed body
            // gives Invalid.
            Assert.Equal(SignatureState.None, Sha512HashSec.VerifyVokoHash(Load(Soap11), Sha512HashSec.CreatePasswordHash("heslo")));

            XmlDocument byHash = Sha512HashSec.GenHash(Load(Soap11), Convert.ToBase64String(Sha512HashSec.CreatePasswordHash("heslo")), null);
            // Giving the base64 password hash instead of the password must produce identical XML,
            // so the two inputs are interchangeable.
            Assert.Equal(doc.OuterXml, byHash.OuterXml);
            Assert.Throws<ArgumentException>(() => Sha512HashSec.AppendVokoHash(Load("<Zprava/>"), new byte[1]));
        }

        [Fact]
        public void RelationshipTransformKeepsReferencedRelationships()
        {
            RelationshipTransform transform = new RelationshipTransform();
            XmlDocument parameters = Load("<t xmlns:mdssi=\"http://schemas.openxmlformats.org/package/2006/digital-signature\">" +
                "<mdssi:RelationshipReference SourceId=\"rId3\"/><mdssi:RelationshipReference SourceId=\"rId1\"/></t>");
            // The parameters select rId3 and rId1 and leave out rId2.
            transform.LoadInnerXml(parameters.DocumentElement.ChildNodes);
            transform.LoadInput(Load("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId3\" Type=\"t\" Target=\"c.xml\"/> <Relationship Id=\"rId2\" Type=\"t\" Target=\"b.xml\"/>" +
                "<Relationship Id=\"rId1\" Type=\"t\" Target=\"http://example.test/\" TargetMode=\"External\"/></Relationships>"));

            // Worked result: the input holds rId3, rId2 and rId1 plus a whitespace text node. The
            // output keeps only rId1 and rId3, sorted by Id, without the text node, and fills in
            // TargetMode="Internal" where the attribute was missing.
            XmlElement root = ((XmlDocument)transform.GetOutput(typeof(XmlDocument))).DocumentElement;
            Assert.Equal(2, root.ChildNodes.Count);
            Assert.Equal("rId1", root.ChildNodes[0].Attributes["Id"].Value);
            Assert.Equal("External", root.ChildNodes[0].Attributes["TargetMode"].Value);
            Assert.Equal("rId3", root.ChildNodes[1].Attributes["Id"].Value);
            Assert.Equal("Internal", root.ChildNodes[1].Attributes["TargetMode"].Value);

            // Any parameter element other than RelationshipReference makes LoadInnerXml throw
            // CryptographicException.
            Assert.Throws<CryptographicException>(() => new RelationshipTransform().LoadInnerXml(Load("<t><x/></t>").DocumentElement.ChildNodes));
        }

        [Fact]
        public void RsaSha256SignatureDescriptionSignsAndVerifies()
        {
            RsaPKCS1Sha256SignatureDescription description = new RsaPKCS1Sha256SignatureDescription();
            // The formatter and deformatter work on a precomputed SHA-256 hash; flipping one bit
            // of that hash must make verification fail.
            byte[] hash = SHA256.HashData(new byte[] { 1, 2, 3 });
            using (RSA rsa = RSA.Create(2048))
            {
                byte[] signature = description.CreateFormatter(rsa).CreateSignature(hash);
                Assert.True(description.CreateDeformatter(rsa).VerifySignature(hash, signature));
                hash[0] ^= 1;
                Assert.False(description.CreateDeformatter(rsa).VerifySignature(hash, signature));
            }
        }
    }
}
