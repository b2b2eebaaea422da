/*
 * Tests the timestamp client, the HTTP availability tester and timestamping during PDF signing
 * against a local TSA server that requires the login tsa and password heslo. TsaFixture starts
 * that server once per test class on a free loopback port. It also rewrites the application's
 * config file, so code that reads the URL from app settings reaches this server. The signing tests
 * use the certificate TestKeys put in the current user's store and PDFs from TestPdf, and they
 * check results through PdfVerify.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Xunit;

namespace Norvatec.Crypto.Tests
{
    /// <summary>The TSA stand-in on a free port, with login and password; the app settings point at it.</summary>
    public sealed class TsaFixture : IDisposable
    {
        public TsaFixture()
        {
            Server = new TsaServer.TsaServer(FreePort(), "tsa", "heslo");
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The key must already exist in the config file, because the settings indexer returns
            // null for a missing key.
            config.AppSettings.Settings["Norvatec.Crypto.TspService.Url"].Value = Server.Url;
            config.Save();
            // Without this refresh, ConfigurationManager keeps serving the section it read before
            // the save, and readers of app settings would miss the new URL.
            ConfigurationManager.RefreshSection("appSettings");
        }

        public TsaServer.TsaServer Server { get; private set; }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port, which is read back from LocalEndpoint.
            // After Stop nothing listens there, and the availability test relies on that to get an
            // unreachable address.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class TimestampTests : IClassFixture<TsaFixture>
    {
        private readonly string _Url;

        public TimestampTests(TsaFixture tsa)
        {
            _Url = tsa.Server.Url;
        }

        [Fact]
        public void TspRequestGetsAndParsesTimestamps()
        {
            TspRequest request = new TspRequest("tsa", "heslo", _Url);
            // The string overload timestamps the SHA-512 of the text's UTF-8 bytes, as the next
            // asserts check. HashString is the uppercase hex of that hash.
            TspRequest.TSInfo info = TspRequest.ParseTimestamp(request.GetDigitalTimestamp("text"));
            byte[] expected = SHA512.HashData(Encoding.UTF8.GetBytes("text"));
            Assert.Equal(expected, info.Hash);
            Assert.Equal(Convert.ToHexString(expected), info.HashString);
            Assert.InRange(info.GenTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            Assert.Equal("C=CZ,O=Test,CN=TSA stand-in", info.TsaInfo.ToString());
            Assert.Equal("TSA stand-in", info.SignerIdIssuer.CN);

            byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes("text"));
            // With the digest overload the caller hashes the data and names the algorithm OID, and
            // the token's message imprint keeps that OID.
            byte[] token = request.GetDigitalTimestamp(digest, NistObjectIdentifiers.IdSha256.Id);
            Assert.Equal(NistObjectIdentifiers.IdSha256.Id, new TimeStampToken(new CmsSignedData(token)).TimeStampInfo.MessageImprintAlgOid);

            byte[] query = new TimeStampRequestGenerator().Generate(NistObjectIdentifiers.IdSha256.Id, digest).GetEncoded();
            // GetTspServerResponse sends a ready-made request unchanged and returns the raw
            // response, which ParseTimestamp also accepts.
            Assert.Equal(digest, TspRequest.ParseTimestamp(request.GetTspServerResponse(query)).Hash);

            // With a wrong password the client throws a plain Exception with this fixed message
            // instead of returning a token.
            Exception denied = Assert.Throws<Exception>(() => new TspRequest("tsa", "spatne", _Url).GetDigitalTimestamp("text"));
            Assert.Equal("Chyba při komunikaci se serverem", denied.Message);

            // a token without the optional tsa field
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest tsaRequest = new CertificateRequest("CN=Test TSA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // BouncyCastle's token generator requires its signing certificate to carry a
                // single critical extended key usage of this kind.
                tsaRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
                X509Certificate2 tsaCert = tsaRequest.CreateSelfSigned(DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddHours(1));
                TimeStampTokenGenerator generator = new TimeStampTokenGenerator(DotNetUtilities.GetRsaKeyPair(key).Private, DotNetUtilities.FromX509Certificate(tsaCert), TspAlgorithms.Sha256, "1.2.3.4.1");
                // The generator sets no TSA name unless asked to, so the parsed TsaInfo must be
                // null while the hash is still read.
                TimeStampToken noTsa = generator.Generate(new TimeStampRequestGenerator().Generate(TspAlgorithms.Sha256, digest), BigInteger.One, DateTime.UtcNow);
                TspRequest.TSInfo noTsaInfo = TspRequest.ParseTimestamp(noTsa.GetEncoded());
                Assert.Null(noTsaInfo.TsaInfo);
                Assert.Equal(digest, noTsaInfo.Hash);
            }
        }

        [Fact]
        public void TspRequestTakesAppSettings()
        {
            // The parameterless constructor takes the URL from the app settings that TsaFixture
            // rewrote.
            TspRequest.TSInfo info = TspRequest.ParseTimestamp(new TspRequest().GetDigitalTimestamp("z nastavení"));
            Assert.Equal(SHA512.HashData(Encoding.UTF8.GetBytes("z nastavení")), info.Hash);
        }

        [Fact]
        public void AvailabilityTesterReportsFirstReachableProfile()
        {
            HttpServerAvailabilityTester tester = new HttpServerAvailabilityTester();
            // Nothing listens on this fresh port, so profile 0 fails and the server's profile,
            // index 1, is the first reachable one.
            tester.AddTSServerProfile("http://127.0.0.1:" + TsaFixture.FreePort() + "/", null, null, null);
            tester.AddTSServerProfile(_Url, "tsa", "heslo", null);
            // The second tester below has only the server profile and lacks this code, and it
            // reports -1. So the server's reply counts as available only through 405.
            tester.AddAcceptedHttpCode(HttpStatusCode.MethodNotAllowed);
            int profile;
            tester.Start();
            // Finish waits up to 30000 ms. As both cases here show, it returns true even when no
            // profile is accepted.
            Assert.True(tester.Finish(30000, out profile));
            Assert.Equal(1, profile);

            HttpServerAvailabilityTester none = new HttpServerAvailabilityTester();
            none.AddTSServerProfile(_Url, "tsa", "heslo", null);
            none.Start();
            Assert.True(none.Finish(30000, out profile));
            Assert.Equal(-1, profile);
        }

        private static void AssertTimestamped(SignatureInfo si)
        {
            Assert.True(si.SignatureOK);
            Assert.Equal(QTimestampState.OK, si.QTSState);
            // Value throws when no time was parsed, so this line also requires QTSTime to be set.
            Assert.InRange(si.QTSTime.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            Assert.Equal("C=CZ,O=Test,CN=TSA stand-in", si.QTSAuthority);
            // The server's TSA certificate is expected not to be recognized as issued by a trusted
            // authority.
            Assert.False(si.QTSCertState.IsIssuedByTrustedAuthority);
        }

        [Fact]
        public void PdfSignerTimestampsSignatureAndDocument()
        {
            byte[] signed = PdfTests.Sign(TestPdf.Build(), TestKeys.Signer, SigHashAlgorithm.SHA256, PdfSignatureSubFilter.ETSI_CADES_DETACHED, s =>
            {
                s.TimestampUrl = _Url;
                s.TimestampLogin = "tsa";
                s.TimestampPassword = "heslo";
            });
            SignatureInfo si = Assert.Single(PdfVerify.VerifyPdfSignature(signed).SignatureInfos);
            AssertTimestamped(si);
            Assert.False(si.IsTimestampOnly);

            PdfSigner stamper = new PdfSigner(StoreLocation.CurrentUser, null, _Url, "tsa", "heslo");
            MemoryStream output = new MemoryStream();
            // With null certificate arguments and ETSI_RFC3161, this adds a document timestamp
            // over the already signed file, using the URL and login passed to the constructor.
            stamper.SignPdf(new MemoryStream(signed), output, null, null, true, PdfSignatureSubFilter.ETSI_RFC3161);
            VerifySignatureResponse res = PdfVerify.VerifyPdfSignature(output.ToArray());
            Assert.Equal(2, res.SignatureInfos.Count);
            // PdfVerify lists the new document timestamp first and the original signature second.
            Assert.True(res.SignatureInfos[0].IsTimestampOnly);
            AssertTimestamped(res.SignatureInfos[0]);
            AssertTimestamped(res.SignatureInfos[1]);

            // a signature timestamp whose token carries no certificate
            string text = Encoding.Latin1.GetString(signed);
            // 11 is the length of "/Contents <", so start points at the first hex digit and end at
            // the closing bracket.
            int start = text.IndexOf("/Contents <", StringComparison.Ordinal) + 11;
            int end = text.IndexOf('>', start);
            CmsSignedData cms = new CmsSignedData(Convert.FromHexString(text.Substring(start, end - start)));
            SignerInformation signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            // A signature timestamp covers the SHA-256 of the signer's signature value. The
            // request leaves certReq unset, and the next assert confirms the returned token
            // carries no certificate.
            byte[] query = new TimeStampRequestGenerator().Generate(NistObjectIdentifiers.IdSha256.Id, SHA256.HashData(signer.GetSignature())).GetEncoded();
            TimeStampToken certless = new TimeStampResponse(new TspRequest("tsa", "heslo", _Url).GetTspServerResponse(query)).TimeStampToken;
            Assert.Empty(certless.GetCertificates("Collection").GetMatches(null));
            // The token's ContentInfo becomes a signature-timestamp unsigned attribute, replacing
            // any unsigned attributes the signer already had.
            AttributeTable unsigned = new AttributeTable(new Asn1EncodableVector(new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(certless.ToCmsSignedData().ContentInfo))));
            SignerInformationStore signers = new SignerInformationStore(new ArrayList { SignerInformation.ReplaceUnsignedAttributes(signer, unsigned) });
            // Padding with zeros to the original hex length keeps every offset and the signed byte
            // range unchanged. This works only while the new CMS fits in the reserved space.
            string contents = Convert.ToHexString(CmsSignedData.ReplaceSigners(cms, signers).GetEncoded()).PadRight(end - start, '0');
            SignatureInfo certlessInfo = Assert.Single(PdfVerify.VerifyPdfSignature(Encoding.Latin1.GetBytes(text.Substring(0, start) + contents + text.Substring(end))).SignatureInfos);
            Assert.True(certlessInfo.SignatureOK);
            Assert.Equal(QTimestampState.OK, certlessInfo.QTSState);
            // With no certificate in the token there is nothing to check, so QTSCertState stays
            // null, while the authority still comes from the token's TSA name.
            Assert.Null(certlessInfo.QTSCertState);
            Assert.Equal("C=CZ,O=Test,CN=TSA stand-in", certlessInfo.QTSAuthority);

            // The two-argument constructor sets no timestamp server, so a document timestamp fails
            // with this message rather than taking the URL from app settings.
            Exception noServer = Assert.Throws<Exception>(() => new PdfSigner(StoreLocation.CurrentUser, null)
                .SignPdf(new MemoryStream(signed), new MemoryStream(), null, null, true, PdfSignatureSubFilter.ETSI_RFC3161));
            Assert.Equal("Není nastaven server pro časové značky", noServer.Message);
        }

        [Fact]
        public void PdfSignerUsesDefaultTimestampService()
        {
            // No URL is passed, yet the timestamp comes from the local server, so with the true
            // flag this constructor takes the service URL from the app settings that TsaFixture
            // wrote.
            PdfSigner signer = new PdfSigner(StoreLocation.CurrentUser, TestKeys.Signer.SerialNumber, true, SigHashAlgorithm.SHA512);
            MemoryStream output = new MemoryStream();
            signer.SignPdf(new MemoryStream(TestPdf.Build()), output, "Schváleno");
            AssertTimestamped(Assert.Single(PdfVerify.VerifyPdfSignature(output.ToArray()).SignatureInfos));
        }
    }
}
