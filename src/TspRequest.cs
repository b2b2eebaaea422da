/*
 * Obtains and checks RFC 3161 time stamps over HTTP with BouncyCastle, and parses stored ones.
 * GetDigitalTimestamp hashes data with SHA-512 by default and builds a request with a time-based
 * nonce. GetTspServerResponse posts that request to the configured server, with an optional proxy,
 * Basic credentials and client certificate. TestTSResponseStatus then checks the reply's status,
 * hash algorithm, digest, nonce and signer certificate, and only the encoded token is returned.
 * ParseTimestamp works separately on a full response or a bare token and extracts the generation
 * time, issuer names and stamped hash into TSInfo.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.Tsp;
using System.IO;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Nist;

namespace Norvatec.Crypto {
    public class TspRequest {

        /// <summary>
        /// Application settings keys read by the parameterless constructor; the two proxy keys are
        /// read again on every request instead.
        /// </summary>
        private const string TSP_URL_KEY = "Norvatec.Crypto.TspService.Url";
        private const string TSP_CERT_KEY = "Norvatec.Crypto.TspService.Cert";
        private const string TSP_LOGIN_KEY = "Norvatec.Crypto.TspService.Login";
        private const string TSP_PASSWORD_KEY = "Norvatec.Crypto.TspService.Password";
        private const string TSP_PROXY_HOST_KEY = "Norvatec.Crypto.TspService.Proxy.Host";
        private const string TSP_PROXY_PORT_KEY = "Norvatec.Crypto.TspService.Proxy.Port";

        /// <summary>
        /// Summary of a parsed time stamp returned by ParseTimestamp; Hash is the digest the time
        /// stamp covers.
        /// </summary>
        public class TSInfo {
            public DateTime GenTime;
            public SubjInfo SignerIdIssuer;
            public SubjInfo TsaInfo;
            public byte[] Hash;

            public string HashString {
                get {
                    return VerifyHelper.ToHexString(Hash);
                }
            }

        }

        public class SubjInfo {
            public string C;
            public string O;
            public string OU;
            public string CN;

            /// <summary>
            /// Emits parts in C, O, OU, CN order whatever order the DN had, skipping null parts.
            /// Example: C="SK" and CN="TSA" give "C=SK,CN=TSA".
            /// </summary>
            public override string ToString() {
                StringBuilder sb = new StringBuilder();
                bool notFirst = false;
                if (this.C != null) {
                    sb.Append("C=");
                    sb.Append(this.C);
                    notFirst = true;
                }
                if (this.O != null) {
                    if (notFirst) {
                        sb.Append(",");
                    }
                    sb.Append("O=");
                    sb.Append(this.O);
                    notFirst = true;
                }
                if (this.OU != null) {
                    if (notFirst) {
                        sb.Append(",");
                    }
                    sb.Append("OU=");
                    sb.Append(this.OU);
                    notFirst = true;
                }
                if (this.CN != null) {
                    if (notFirst) {
                        sb.Append(",");
                    }
                    sb.Append("CN=");
                    sb.Append(this.CN);
                    notFirst = true;
                }
                return sb.ToString();
            }

            /// <summary>
            /// Expects a DN as a sequence of sets and reads only the first type/value pair of each
            /// set. Other attribute types are ignored, and a repeated type keeps its last value. A
            /// cast or parse failure stops the walk silently, and the result keeps whatever was
            /// filled before it.
            /// </summary>
            internal static SubjInfo FromAsn1Object(Asn1Object seq) {
                SubjInfo inf = null;
                try {
                    inf = new SubjInfo();
                    foreach (DerSet el in ((DerSequence)seq)) {
                        DerSequence st = (DerSequence)el[0];
                        DerObjectIdentifier valName = (DerObjectIdentifier)st[0];
                        DerStringBase valVal = (DerStringBase)st[1];
                        if (valName.Id == X509Name.C.Id) {
                            inf.C = valVal.ToString();
                        } else if (valName.Id == X509Name.CN.Id) {
                            inf.CN = valVal.ToString();
                        } else if (valName.Id == X509Name.O.Id) {
                            inf.O = valVal.ToString();
                        } else if (valName.Id == X509Name.OU.Id) {
                            inf.OU = valVal.ToString();
                        }
                    }
                } catch {
                }
                return inf;
            }

        }

        
        /// <summary>
        /// Reads the certificate serial, login, password and URL from application settings. A
        /// missing key arrives as null and disables that option.
        /// </summary>
        public TspRequest() : this(System.Configuration.ConfigurationSettings.AppSettings[TSP_CERT_KEY], 
                                    System.Configuration.ConfigurationSettings.AppSettings[TSP_LOGIN_KEY], 
                                    System.Configuration.ConfigurationSettings.AppSettings[TSP_PASSWORD_KEY], 
                                    System.Configuration.ConfigurationSettings.AppSettings[TSP_URL_KEY]) {
        }

        public TspRequest(string ClientCertificateSn, string TspServerUrl) : this(ClientCertificateSn, null, null, TspServerUrl) {
        }

        public TspRequest(string login, string password, string TspServerUrl) : this(null, login, password, TspServerUrl) {
        }

        /// <summary>
        /// When true the client certificate is looked up only in the machine store, and when false
        /// only in the user store.
        /// </summary>
        private bool _UseCertFromMachineStore = true;
        public TspRequest(string ClientCertificateSn, string login, string password, string TspServerUrl) {
            if (ClientCertificateSn != null) {
                // The serial is upper-cased before any store lookup; a null serial means no client
                // certificate is sent.
                _ClientCertificateSn = ClientCertificateSn.ToUpper();
            }
            _Login = login;
            _Password = password;
            _TspServerUrl = TspServerUrl;
            // SHA-512 by default; the overloads that take no OID assume the digest was made with
            // it.
            _HashOid = Org.BouncyCastle.Asn1.Nist.NistObjectIdentifiers.IdSha512.Id;
        }

        public bool UseCertFromMachineStore {
            get {
                return _UseCertFromMachineStore;
            }
            set {
                _UseCertFromMachineStore = value;
            }
        }

        private string _ClientCertificateSn;
        private string _Login;
        private string _Password;
        private string _TspServerUrl;
        private string _HashOid;

        public byte[] GetDigitalTimestamp(string data) {
            System.Security.Cryptography.SHA512 sha512 = System.Security.Cryptography.SHA512.Create();
            // Text is hashed as UTF-8 bytes, so the digest does not depend on the platform's
            // default encoding.
            byte[] msgDigest = sha512.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data));
            return GetDigitalTimestamp(msgDigest, _HashOid);
        }

        public byte[] GetDigitalTimestamp(byte[] messageDigest) {
            return GetDigitalTimestamp(messageDigest, _HashOid);
        }

        public byte[] GetDigitalTimestamp(byte[] messageDigest, string hashOid) {
            TimeStampRequestGenerator tspreqGenerator = new TimeStampRequestGenerator();
            // Asks the server to include its certificate in the token; TestTSResponseStatus finds
            // the signer certificate there.
            tspreqGenerator.SetCertReq(true);
            // The nonce combines current ticks with uptime milliseconds. The reply must echo it,
            // which ties the answer to this request.
            Org.BouncyCastle.Math.BigInteger nonce = Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.Now.Ticks + Environment.TickCount);
            TimeStampRequest tspreq = tspreqGenerator.Generate(hashOid, messageDigest, nonce);
            byte[] tspResp = GetTspServerResponse(tspreq.GetEncoded());

            TimeStampResponse TResp = null;
            try {
                // Unparseable replies are rethrown with the TspException as the inner exception.
                TResp = new TimeStampResponse(tspResp);
            } catch (TspException ex) {
                throw new Exception("Chyba při načítání časového razítka", ex);
            }

            TestTSResponseStatus(TResp, messageDigest, hashOid, nonce);
            // Only the token is returned, without the status wrapper of the full response.
            tspResp = TResp.TimeStampToken.GetEncoded();
            return tspResp;
        }

        private void TestTSResponseStatus(TimeStampResponse TResp, byte[] messageDigest, string hashOid, Org.BouncyCastle.Math.BigInteger nonce) {
            if (TResp == null) {
                throw new ArgumentNullException("TResp");
            }
            // Only granted or grantedWithMods pass. Any other status is turned into an exception
            // whose message names the status.
            if ((TResp.Status != (int)PkiStatus.Granted) && (TResp.Status != (int)PkiStatus.GrantedWithMods)) {
                string descr;
                switch (TResp.Status) {
                    case (int)PkiStatus.Granted:
                        descr = "granted";
                        break;
                    case (int)PkiStatus.GrantedWithMods:
                        descr = "grantedWithMods";
                        break;
                    case (int)PkiStatus.Rejection:
                        descr = "rejection";
                        break;
                    case (int)PkiStatus.Waiting:
                        descr = "waiting";
                        break;
                    case (int)PkiStatus.RevocationWarning:
                        descr = "revocationWarning";
                        break;
                    case (int)PkiStatus.RevocationNotification:
                        descr = "revocationNotification";
                        break;
                    default:
                        descr = "unknown";
                        break;
                }
                throw new Exception(String.Format("Chyba časového razítka: TResp.Status = {0} ({1})",
                    TResp.Status, descr));
            }
            // Checks run in the order algorithm, digest, nonce, so a reply that stamps different
            // data or answers another request fails before any certificate work.
            if (TResp.TimeStampToken.TimeStampInfo.MessageImprintAlgOid != hashOid) {
                throw new Exception("Chyba časového razítka: Nesouhlasí algoritmus hashe");
            }
            if (!Arrays.AreEqual(messageDigest, TResp.TimeStampToken.TimeStampInfo.GetMessageImprintDigest())) {
                throw new Exception("Chyba časového razítka: Nesouhlasí hash");
            }
            if (!nonce.Equals(TResp.TimeStampToken.TimeStampInfo.Nonce)) {
                throw new Exception("Chyba časového razítka: Nesouhlasí nonce");
            }

            IX509Store x509Certs = TResp.TimeStampToken.GetCertificates("Collection");
            // Picks the token's own certificates that match its signer identifier and uses the
            // first one.
            ArrayList certList = new ArrayList(x509Certs.GetMatches(TResp.TimeStampToken.SignerID));

            Org.BouncyCastle.X509.X509Certificate signerCert = (Org.BouncyCastle.X509.X509Certificate)certList[0];

            try {
                // BouncyCastle first checks that the certificate is marked for time-stamping use,
                // then verifies the token signature with it. Failures are rethrown with the
                // original message prefixed.
                TspUtil.ValidateCertificate(signerCert);
                TResp.TimeStampToken.Validate(signerCert);
            } catch (Exception ex) {
                throw new Exception("Chyba časového razítka: " + ex.Message, ex);
            }
        }

        private const String contentType = "application/timestamp-query";

        public byte[] GetTspServerResponse(byte[] tsReq) {
            byte[] tspResp = null;
            try {
                HttpWebRequest webReq = (HttpWebRequest)HttpWebRequest.Create(_TspServerUrl);
                // Each request uses its own connection rather than reusing one.
                webReq.KeepAlive = false;

                // pokud je zadany proxy server
                try {
                    // A proxy is used only when both host and port are set. A non-numeric port is
                    // swallowed by the empty catch, and the request then goes without this proxy.
                    string proxyHost, proxyPort;
                    proxyHost = System.Configuration.ConfigurationSettings.AppSettings[TSP_PROXY_HOST_KEY];
                    proxyPort = System.Configuration.ConfigurationSettings.AppSettings[TSP_PROXY_PORT_KEY];
                    if (!String.IsNullOrEmpty(proxyHost) && !String.IsNullOrEmpty(proxyPort)) {
                        int port = Convert.ToInt32(proxyPort);
                        webReq.Proxy = new WebProxy(proxyHost, port);
                    }
                } catch {
                }

                // pokud jsou zadany login a password
                if ((_Login != null) && (_Password != null)) {
                    // Basic credentials are registered in a cache keyed to the server URL, so they
                    // apply only to that URI prefix. Over https they are sent up front instead of
                    // after a challenge.
                    CredentialCache cache = new CredentialCache();
                    webReq.Credentials = cache;
                    cache.Add(new Uri(_TspServerUrl), "Basic", new NetworkCredential(_Login, _Password));
                    if (_TspServerUrl.StartsWith("https://")) {
                        webReq.PreAuthenticate = true;
                    }
                }
                if (_ClientCertificateSn != null) {    // pokud je zadan certifikat
                    System.Security.Cryptography.X509Certificates.X509Certificate cert = null;
                    if (_UseCertFromMachineStore) {
                        cert = CertStoreHelper.GetCertFromMachineStore(_ClientCertificateSn);
                    }
                    if ((cert == null) && !_UseCertFromMachineStore) {
                        cert = CertStoreHelper.GetCertFromUserStore(_ClientCertificateSn);
                    }
                    // A certificate that cannot be found is not an error; the request proceeds
                    // without one.
                    if (cert != null) {
                        webReq.ClientCertificates.Add(cert); // certifikat pri konektu na server
                    }
                }

                webReq.Method = "POST";
                webReq.ContentType = contentType;
                // The body is the DER-encoded request, sent with the application/timestamp-query
                // content type.
                webReq.ContentLength = tsReq.Length;


                Stream outStream = webReq.GetRequestStream();
                outStream.Write(tsReq, 0, tsReq.Length);
                outStream.Close();

                HttpWebResponse webRes = (HttpWebResponse)webReq.GetResponse();

                // A reply whose Content-Encoding says base64 is decoded here; otherwise the raw
                // bytes are copied as they are.
                if ((webRes.ContentEncoding != null) && (webRes.ContentEncoding.Equals("base64", StringComparison.InvariantCultureIgnoreCase))) {
                    tspResp = Convert.FromBase64String(new StreamReader(webRes.GetResponseStream()).ReadToEnd());
                } else {
                    MemoryStream ms = new MemoryStream();
                    CopyStream(webRes.GetResponseStream(), ms);
                    tspResp = ms.ToArray();
                }

                try {
                    webRes.Close();
                } catch {
                }

            } catch (WebException rex) {
                // Only WebException is wrapped; other exceptions propagate unchanged.
                throw new Exception("Chyba při komunikaci se serverem", rex);
            } 
            
            return tspResp;
        }

        /// <summary>
        /// Copies until Read returns 0, writing only the bytes actually read in each pass.
        /// </summary>
        private static void CopyStream(Stream input, Stream output){
            int bufferSize = 4096;
            byte[] buffer = new byte[bufferSize];
            int bytesRead;
            // read the file in chunks of 4kB
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0) {
                output.Write(buffer, 0, bytesRead);
            }
            output.Flush();
        }

        public static TSInfo ParseTimestamp(String b64data) {
            return ParseTimestamp(Convert.FromBase64String(b64data));
        }

        public static TSInfo ParseTimestamp(byte[] data) {
            TimeStampToken stoken;
            TimeStampResponse TResp;
            CmsSignedData cmsData;

            try {
                TResp = new TimeStampResponse(data);
                // Status values above grantedWithMods (1) are rejected, so 0 and 1 both pass.
                if (TResp.Status > (int)PkiStatus.GrantedWithMods) {
                    throw new Exception("Chyba časového razítka: TResp.Status = " + TResp.Status);
                }
                stoken = TResp.TimeStampToken;
            } catch (TspException ex1) {
                // nektere casova razitka mohou obsahovat jen TimestampToken
                // takove vraci napr. openTSA
                try {
                    // The fallback treats the bytes as a CMS SignedData token, such as the bare
                    // token returned by GetDigitalTimestamp.
                    cmsData = new CmsSignedData(data);
                    stoken = new TimeStampToken(cmsData);
                } catch (Exception) {
                    throw new Exception("Chyba při otevírání časového razítka", ex1);
                }
            }

            TSInfo info = new TSInfo();
            info.GenTime = stoken.TimeStampInfo.GenTime;
            // The ticks are kept unchanged and only the kind is marked Utc; no time-zone
            // conversion happens.
            info.GenTime = new DateTime(info.GenTime.Ticks, DateTimeKind.Utc);
            info.SignerIdIssuer = SubjInfo.FromAsn1Object(stoken.SignerID.Issuer.ToAsn1Object());
            // The TSA name is optional in the token; when it is absent, TsaInfo is null.
            info.TsaInfo = stoken.TimeStampInfo.Tsa == null ? null : SubjInfo.FromAsn1Object(stoken.TimeStampInfo.Tsa.Name.ToAsn1Object());
            info.Hash = stoken.TimeStampInfo.TstInfo.MessageImprint.GetHashedMessage();
            return info;
        }
    }
}
