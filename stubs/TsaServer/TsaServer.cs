// Stand-in for an RFC 3161 timestamp authority on 127.0.0.1: POST application/timestamp-query gets
// a timestamp token signed by a throwaway key whose certificate allows timestamping only. With a
// login, a request without the right Basic credentials gets 401 and a Basic challenge. Any request
// other than a POST gets 405.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace TsaServer
{
    public class TsaServer : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();
        private readonly string _Credentials;
        private readonly TimeStampResponseGenerator _Generator;
        private long _Serial;

        public TsaServer(int port, string login, string password)
        {
            if (login != null)
                _Credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));

            // The key and self-signed certificate are made anew at every start, unlike a public
            // timestamp authority's, so tokens chain to no trusted root and cannot be checked
            // against an earlier run's certificate.
            RsaKeyPairGenerator keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = keyGen.GenerateKeyPair();
            X509Name name = new X509Name("C=CZ, O=Test, CN=TSA stand-in");
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(DateTime.UtcNow.AddHours(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certGen.SetPublicKey(keys.Public);
            certGen.SetSignatureAlgorithm("SHA256WithRSA");
            certGen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
            X509Certificate cert = certGen.Generate(keys.Private);

            TimeStampTokenGenerator tokenGen = new TimeStampTokenGenerator(keys.Private, cert, TspAlgorithms.Sha256, "1.2.3.4.1");
            tokenGen.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new ArrayList { cert })));
            tokenGen.SetTsa(new GeneralName(name));
            _Generator = new TimeStampResponseGenerator(tokenGen, TspAlgorithms.Allowed);

            Url = "http://127.0.0.1:" + port + "/";
            _Listener.Prefixes.Add(Url);
            _Listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; private set; }

        private async Task Serve()
        {
            while (_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _Listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.Abort();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            if (_Credentials != null && context.Request.Headers["Authorization"] != _Credentials)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"TSA\"");
            }
            else if (context.Request.HttpMethod != "POST")
            {
                response.StatusCode = 405;
            }
            else
            {
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                TimeStampResponse reply;
                try
                {
                    TimeStampRequest request = new TimeStampRequest(body.ToArray());
                    reply = _Generator.Generate(request, BigInteger.ValueOf(++_Serial), DateTime.UtcNow);
                }
                catch (Exception ex)
                {
                    reply = _Generator.GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadDataFormat, ex.Message);
                }
                byte[] bytes = reply.GetEncoded();
                response.ContentType = "application/timestamp-reply";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        public void Dispose()
        {
            _Listener.Close();
        }
    }
}
