/*
 * Probes a list of HTTP server profiles on a background thread and reports the index of the first
 * one whose reply status is in the accepted set. Profiles and accepted codes are added first.
 * Start resets a manual-reset event and launches the worker, and Finish blocks on that event and
 * then reads the index the worker stored. The worker walks the profiles in insertion order and
 * sets up timeouts, an optional client certificate and credentials for each. It signals the event
 * in a finally block, so a waiting Finish is released once the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace Norvatec.Crypto {
    public class HttpServerAvailabilityTester {

        /// <summary>
        /// Milliseconds, used for both the response timeout and the read/write timeout of each
        /// probe.
        /// </summary>
        private const int DEFAULT_HTTP_TIMEOUT = 10000;

        private BackgroundWorker _Worker;
        private EventWaitHandle _WorkerFinishedEvent;

        /// <summary>
        /// If this stays empty no profile can ever be chosen, and Finish reports -1.
        /// </summary>
        private List<System.Net.HttpStatusCode> _AcceptedHttpCodes = new List<System.Net.HttpStatusCode>(); // Takoto status musi vratit server aby bol dostupny

        private List<string[]> _Profiles = new List<string[]>(); // url, login, password, certSN

        private int _ReqTimeout = DEFAULT_HTTP_TIMEOUT;
        /// <summary>
        /// Index into _Profiles of the first accepted profile, or -1. It is written by the worker
        /// and read by Finish only after the event is signalled.
        /// </summary>
        private int _WorkingProfile = -1;

        public HttpServerAvailabilityTester() {
            _Worker = new BackgroundWorker();
            _Worker.DoWork += new DoWorkEventHandler(CheckTsUrlAvailability_DoWork);

            // Created signalled, so a Finish before any Start returns true at once with profile
            // -1.
            _WorkerFinishedEvent = new ManualResetEvent(true);
        }

        public void AddTSServerProfile(string url, string login, string password, string certSN) {
            if (url == null) {
                throw new ArgumentNullException("url");
            }

            _Profiles.Add(new string[] { url, login, password, certSN });
        }

        public void AddAcceptedHttpCode(System.Net.HttpStatusCode httpCode) {
            _AcceptedHttpCodes.Add(httpCode);
        }

        public void Start() {
            // Reset before launching so Finish waits for this run. Start must not be called again
            // while a run is in progress, because BackgroundWorker refuses a second run while
            // busy.
            _WorkerFinishedEvent.Reset();
            _Worker.RunWorkerAsync();
        }

        public bool Finish(int millisecondsTimeout, out int profile) {
            // A false result means the worker is still running; profile is then -1 even if the
            // worker later finds a match.
            bool signaled = _WorkerFinishedEvent.WaitOne(millisecondsTimeout);
            if (signaled) {
                profile = _WorkingProfile;
            } else {
                profile = -1;
            }
            return signaled;
        }

        private void CheckTsUrlAvailability_DoWork(object sender, DoWorkEventArgs e) {
            try {
                _WorkingProfile = -1;
                for (int n = 0; n < _Profiles.Count; n++) {
                    if (e.Cancel) {
                        break;
                    }
                    string[] profile = _Profiles[n];
                    String url = profile[0];
                    String login = profile[1];
                    String passw = profile[2];
                    String certSn = profile[3]; // Cert SN

                    // Any failure in this block other than a WebException, including a malformed
                    // URL, is swallowed and the loop moves on to the next profile.
                    try {
                        System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                        request.Timeout = _ReqTimeout;
                        request.ReadWriteTimeout = _ReqTimeout;

                        // A value starting with "LocalMachine:" has that prefix stripped and is
                        // looked up in the machine store; otherwise the whole value is looked up
                        // in the user store. Certificates are only attached for https URLs, and a
                        // failed lookup just sends none.
                        if (certSn != null && request.RequestUri.Scheme == "https") {
                            string prefix = "LocalMachine:";
                            X509Certificate2 cert;
                            if (certSn.StartsWith(prefix)) {
                                cert = CertStoreHelper.GetCertFromMachineStore(certSn.Substring(prefix.Length));
                            } else {
                                cert = CertStoreHelper.GetCertFromUserStore(certSn);
                            }
                            if (cert != null) {
                                request.ClientCertificates.Add(cert);
                            }
                        }
                        if (login != null) {
                            if (request.RequestUri.Scheme == "https") {
                                request.Credentials = new System.Net.NetworkCredential(login, passw);
                                // Over https the credentials are sent with the first request
                                // instead of after an authentication challenge.
                                request.PreAuthenticate = true;
                            } else {
                                request.Credentials = new System.Net.NetworkCredential(login, passw);
                            }
                        }

                        System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();
                        System.Net.HttpStatusCode statusCode = response.StatusCode;
                        response.Close();
                        if (_AcceptedHttpCodes.Contains(statusCode)) {
                            this._WorkingProfile = n;
                            break;
                        }
                    } catch (System.Net.WebException webEx) {
                        // Error statuses arrive as a WebException that still carries the response,
                        // and that response can count. Example: with accepted {OK, Unauthorized},
                        // profile 0 times out (no response, skipped) and profile 1 answers 401, so
                        // the result is 1.
                        if (webEx.Response != null) {
                            System.Net.HttpStatusCode errStatusCode = ((System.Net.HttpWebResponse)webEx.Response).StatusCode;
                            webEx.Response.Close();
                            if (_AcceptedHttpCodes.Contains(errStatusCode)) {
                                this._WorkingProfile = n;
                                break;
                            }
                        }
                    } catch {
                    }
                }
            } finally {
                // Signalled even if the loop throws, so an error does not leave Finish waiting out
                // its full timeout.
                _WorkerFinishedEvent.Set();
            }
        }
    }
}
