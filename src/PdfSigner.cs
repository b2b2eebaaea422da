/*
 * Signs PDF documents with a certificate from an X509 certificate store, or adds an RFC 3161
 * document timestamp. It uses iTextSharp for the PDF structure and .NET SignedCms for the CMS
 * container. Constructors and property setters look up the signing and timestamp certificates by
 * serial number in CertStoreLocation, so that location must be set before CertificateSN or
 * TimestampCertSN is assigned. SignPdf opens the input, decides whether an incremental append is
 * needed, and picks or creates a signature field, optionally laid out from XFA data. It then
 * reserves a Contents placeholder sized by _EstimateSignatureBlobSize, signs or timestamps the
 * byte range, and writes the padded result. The chain data cached in _HasCertificateChain and
 * _CertificateChainSize is reset whenever the signing certificate changes and filled lazily during
 * size estimation.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Ess;
using iTextSharp.text;
using Pkcs9 = System.Security.Cryptography.Pkcs.Pkcs9AttributeObject;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using System.Xml;
using System.Xml.Serialization;

namespace Norvatec.Crypto
{
    public partial class PdfSigner
    {
        /// <summary>
        /// Certificate resolved by the TimestampCertSN setter; the getter reports its serial
        /// number, and null means none is set.
        /// </summary>
        private X509Certificate2 _TSCert;

        /// <summary>
        /// Signing certificate, set only through SetSignatureCertificate or the CertificateSN
        /// setter, so it always has a private key; SignPdf requires it for every subfilter except
        /// ETSI_RFC3161.
        /// </summary>
        private X509Certificate2 _SigCert;

        /// <summary>
        /// Process-wide flag shared by all instances and guarded by _RegisterFontDirectoriesLock;
        /// once true it never goes back to false.
        /// </summary>
        private static bool _FontDirectoriesRegistered = false;
        private static object _RegisterFontDirectoriesLock = new object();

        /// <summary>
        /// Registers the system font directories with iTextSharp's FontFactory at most once per
        /// process; SetAppearanceParametersFromXfa calls it before looking up an XFA typeface by
        /// name.
        /// </summary>
        public static void RegisterFontDirectoriesOnce()
        {
            // Double-checked pattern: the outer test skips the lock once registration is done, and
            // the inner test under the lock stops two racing threads from both calling
            // RegisterDirectories.
            if (!_FontDirectoriesRegistered)
            {
                lock (_RegisterFontDirectoriesLock)
                {
                    // nutné zaregistrovat loaded fonts bez "Identity-H", aby bylo možné je najít ve funkci FontFactory.GetFont(name, enconding, embedded)
                    if (!_FontDirectoriesRegistered)
                    {
                        FontFactory.RegisterDirectories();
                        _FontDirectoriesRegistered = true;
                    }
                }
            }
        }

        /// <summary>
        /// Parametry pro metodu <see cref="ModifySignatureAppearanceCallback"/>
        /// </summary>
        public class ModifySignatureAppearanceArgs
        {
            /// <summary>
            /// Captures the values SignPdf has already put on the appearance, so the callback sees
            /// the same reason, location, sign date and certificate that are in effect when it
            /// runs.
            /// </summary>
            public ModifySignatureAppearanceArgs(PdfReader reader, string reason, string location, DateTime signDate,
                X509Certificate2 certificate)
            {
                Reader = reader;
                Reason = reason;
                Location = location;
                SignDate = signDate;
                Certificate = certificate;
            }

            /// <summary>
            /// Počet stránek PDF výstupu
            /// </summary>
            public int PdfPageCount { get { return Reader.NumberOfPages; } }

            /// <summary>
            /// PDF výstup
            /// </summary>
            public readonly PdfReader Reader;

            /// <summary>
            /// Důvod podpisu
            /// </summary>
            public readonly string Reason;

            /// <summary>
            /// Místo podpisu
            /// </summary>
            public readonly string Location;

            /// <summary>
            /// Čas podpisu (dle lokálních hodin toho stroje, na kterém probíhá podepisování)
            /// </summary>
            public readonly DateTime SignDate;

            /// <summary>
            /// Certifikát použitý pro podepsání
            /// </summary>
            public readonly X509Certificate2 Certificate;
        }

        /// <summary>
        /// Callback pro metodu <see cref="PreSignAction"/>
        /// </summary>
        /// <param name="sender">Instance PdfSigner, která podepisuje</param>
        /// <param name="reader">PDF vstup</param>
        /// <param name="mustAppend">true pokud je nutné PDF připojovat, false pokud je možné PDF modifikovat (ještě nepodepsané)</param>
        public delegate void PreSignCallback(PdfSigner sender, PdfReader reader, bool mustAppend);

        /// <summary>
        /// Callback pro metodu <see cref="ModifySignatureAppearance"/>
        /// </summary>
        /// <param name="sender">Instance PdfSigner, která podepisuje</param>
        /// <param name="usingExistingSigField">true pokud se používá existující pole pro podepsání</param>
        /// <param name="sap">PdfSignatureAppearance pro podepisování. Objekt lze modifikovat</param>
        /// <param name="parameters">Dodatečné parametry pro callback</param>
        public delegate void ModifySignatureAppearanceCallback(PdfSigner sender, bool usingExistingSigField, PdfSignatureAppearance sap, ModifySignatureAppearanceArgs parameters);

        /// <summary>
        /// Defaults to no timestamp service, no timestamp certificate and SHA1; the chained
        /// constructor assigns the store location before the serial number, because the
        /// CertificateSN setter searches that store.
        /// </summary>
        public PdfSigner(StoreLocation certStore, string certSn)
            : this(certStore, certSn, null, null, null, null, SigHashAlgorithm.SHA1)
        {
        }

        /// <summary>
        /// Lazy cache filled by _GetCertificateChainSize: whether X509Chain.Build succeeded, and
        /// the summed DER length of the chain elements. Null means not yet computed, and both are
        /// cleared whenever the signing certificate changes.
        /// </summary>
        private bool? _HasCertificateChain = null;
        private int? _CertificateChainSize = null;

        /// <summary>
        /// Unlike the other constructors, leaves TimestampUrl and TimestampCertSN null and lets
        /// useDefaultTimestamp decide whether the parameterless TspRequest is used;
        /// CertStoreLocation is assigned first because the CertificateSN setter reads it.
        /// </summary>
        public PdfSigner(StoreLocation certStore, string certSn, bool useDefaultTimestamp, SigHashAlgorithm hashAlgo)
        {
            CertStoreLocation = certStore;
            CertificateSN = certSn;
            TimestampUrl = null;
            TimestampLogin = null;
            TimestampPassword = null;
            TimestampCertSN = null;
            UseDefaultTimestampSvc = useDefaultTimestamp;
            HashAlgorithm = hashAlgo;
            UseExistingSignatureField = true;
            ModifySignatureAppearance = null;
        }

        /// <summary>
        /// Custom timestamp service with no timestamp certificate, and SHA1 as the signature
        /// digest.
        /// </summary>
        public PdfSigner(StoreLocation certStore, string certSn, string timestampUrl, string timestampLogin, string timestampPwd)
            : this(certStore, certSn, timestampUrl, timestampLogin, timestampPwd, null, SigHashAlgorithm.SHA1)
        {
        }

        /// <summary>
        /// Assignment order matters: CertStoreLocation comes first so both serial-number setters
        /// search the right store, and either setter throws if its certificate is not found.
        /// UseDefaultTimestampSvc is forced off, so timestamping happens only when timestampUrl is
        /// non-empty.
        /// </summary>
        public PdfSigner(StoreLocation certStore, string certSn, string timestampUrl, string timestampLogin, string timestampPwd, string timestampCertSn, SigHashAlgorithm hashAlgo)
        {
            CertStoreLocation = certStore;
            CertificateSN = certSn;
            TimestampUrl = timestampUrl;
            TimestampLogin = timestampLogin;
            TimestampPassword = timestampPwd;
            TimestampCertSN = timestampCertSn;
            UseDefaultTimestampSvc = false;
            HashAlgorithm = hashAlgo;
            UseExistingSignatureField = true;
            ModifySignatureAppearance = null;
        }

        /// <summary>
        /// Zastaralý konstruktor podporující pouze hash algoritmus SHA1
        /// </summary>
        public PdfSigner(string certSn, string timestampUrl, string timestampLogin, string timestampPwd)
            : this(certSn, timestampUrl, timestampLogin, timestampPwd, null)
        {
        }

        /// <summary>
        /// Zastaralý konstruktor podporující pouze hash algoritmus SHA1
        /// </summary>
        public PdfSigner(string certSn, string timestampUrl, string timestampLogin, string timestampPwd, string timestampCertSn)
            : this(StoreLocation.CurrentUser, certSn, timestampUrl, timestampLogin, timestampPwd, timestampCertSn, SigHashAlgorithm.SHA1)
        {
        }

        /// <summary>
        /// Digest used for the CMS signature, the ESS signing-certificate hash and the size
        /// estimate; GetHashAlgo and GetHashAlgoOid accept only SHA1, SHA256, SHA384 and SHA512 and
        /// throw NotImplementedException for anything else.
        /// </summary>
        public SigHashAlgorithm HashAlgorithm
        {
            get;
            set;
        }

        /// <summary>
        /// When null, GetPdfTimestamp falls back to HashAlgorithm for the document timestamp
        /// imprint.
        /// </summary>
        public SigHashAlgorithm? TimestampHashAlgorithm
        {
            get;
            set;
        }

        /// <summary>
        /// Určuje, zda se bude používat existující pole pro podepsání.
        /// 
        /// Pokud je nastaveno na true a PDF obsahuje alespoň jedno nepodepsané pole typu "Acroform", pak bude použito pro podepsání. 
        /// Pokud je false nebo v PDF není žádné takové pole, pak se vytvoří nové pole pro podepsání.
        /// </summary>
        public bool UseExistingSignatureField
        {
            get;
            set;
        }

        /// <summary>
        /// Úložiště, ze kterého se čte certifikát a časová služba
        /// </summary>
        public StoreLocation CertStoreLocation
        {
            // Read by the serial-number setters at assignment time, so changing it later does not
            // reload certificates already resolved; GetPdfTimestamp also uses it to tell
            // TspRequest whether to use the machine store.
            get;
            set;
        }

        /// <summary>
        /// Sériové číslo podpisového certifikátu. Výchozí úložiště je StoreLocation.CurrentUser
        /// </summary>
        public string CertificateSN
        {
            // Returns the serial number of whatever certificate is currently set, including one
            // set directly through SetSignatureCertificate.
            get
            {
                if (this._SigCert == null)
                    return null;
                return this._SigCert.SerialNumber;
            }
            set
            {
                // Null clears the certificate and its cached chain data, and an empty string is
                // rejected. Any other value is looked up in the My store of CertStoreLocation, and
                // the result must have a private key, which SetSignatureCertificate checks.
                if (value == null)
                {
                    this._SigCert = null;
                    this._HasCertificateChain = null;
                    this._CertificateChainSize = null;
                }
                else
                {
                    if (value == string.Empty)
                    {
                        throw new ArgumentException("Číslo certifikátu nemůže být prázdné");
                    }

                    X509Certificate2 cert = CertStoreHelper.GetCertFromStore(value, new X509Store(StoreName.My, CertStoreLocation));
                    if (cert == null)
                    {
                        throw new Exception("Nenalezen certifikát pro podpis číslo " + value + " v úložišti " + CertStoreLocation);
                    }

                    SetSignatureCertificate(cert);
                }
            }
        }

        /// <summary>
        /// URL pro přístup do časové služby
        /// </summary>
        public string TimestampUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Login pro časovou službu
        /// </summary>
        public string TimestampLogin
        {
            get;
            set;
        }

        /// <summary>
        /// Heslo pro časovou službu
        /// </summary>
        public string TimestampPassword
        {
            // Only readable inside the class, as when GetPdfTimestamp builds the TspRequest.
            private get;
            set;
        }

        /// <summary>
        /// Certifikát pro podpis časové značky. Výchozí úložiště je StoreLocation.CurrentUser.
        /// </summary>
        public string TimestampCertSN
        {
            get
            {
                if (this._TSCert == null)
                    return null;
                return this._TSCert.SerialNumber;
            }
            set
            {
                // Null clears the timestamp certificate; unlike CertificateSN, an empty string is
                // not rejected here, and no private-key check is made.
                if (value == null)
                {
                    this._TSCert = null;
                }
                else
                {
                    X509Certificate2 cert = CertStoreHelper.GetCertFromStore(value, new X509Store(StoreName.My, CertStoreLocation));
                    if (cert == null)
                    {
                        throw new Exception("Nenalezen certifikát pro časovou značku číslo " + value + " v úložišti " + CertStoreLocation);
                    }

                    this._TSCert = cert;
                }
            }
        }

        /// <summary>
        /// Určuje, zda se použije výchozí časová služba.
        /// </summary>
        public bool UseDefaultTimestampSvc
        {
            // When true, SignPdf timestamps even with no TimestampUrl, and GetPdfTimestamp builds
            // a parameterless TspRequest that ignores the URL, login, password and timestamp
            // certificate.
            get;
            set;
        }

        /// <summary>
        /// Invoked by SignPdf after the input is parsed and before the stamper is created, so the
        /// reader can still be changed; mustAppend reports whether the document's SigFlags force an
        /// incremental append.
        /// </summary>
        public PreSignCallback PreSignAction
        {
            get;
            set;
        }

        /// <summary>
        /// Specificky callback ktery je volan pri kompilaci vzhledu elektronickeho podpisu.
        /// </summary>
        public ModifySignatureAppearanceCallback ModifySignatureAppearance
        {
            // Invoked after the field is chosen and before the signature dictionary is built, so
            // changes to sap.Reason, sap.Location or sap.SignDate carry into the dictionary.
            get;
            set;
        }

        /// <summary>
        /// Accepts only certificates with a private key; null clears the certificate. In both cases
        /// the cached chain validity and size are reset, so the next size estimate rebuilds the
        /// chain for the new certificate.
        /// </summary>
        public void SetSignatureCertificate(X509Certificate2 cert)
        {
            if (cert == null)
            {
                _SigCert = null;
                _HasCertificateChain = null;
                _CertificateChainSize = null;
            }
            else
            {
                if (!cert.HasPrivateKey)
                {
                    throw new ArgumentException("Certifikát číslo " + cert.SerialNumber + " nelze použít k podepsání - nemá privátní klíč");
                }

                _SigCert = cert;
                _HasCertificateChain = null;
                _CertificateChainSize = null;
            }
        }

        /// <summary>
        /// Builds the signer's chain once and caches both its total DER length and whether Build
        /// succeeded. Revocation is not checked and expired certificates are tolerated. If Build
        /// fails, the size still counts whatever elements the chain holds, and the false result
        /// later makes SignData embed only the end certificate.
        /// </summary>
        private int _GetCertificateChainSize()
        {
            if (_CertificateChainSize != null)
            {
                return _CertificateChainSize.Value;
            }

            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            chain.ChainPolicy.VerificationTime = DateTime.Now;

            bool hasChain = chain.Build(_SigCert);

            int chainSize = 0;
            // Example: an end certificate of 1,200 bytes, an intermediate of 1,100 and a root of
            // 900 give chainSize 3,200.
            foreach (X509ChainElement element in chain.ChainElements)
            {
                chainSize += element.Certificate.RawData.Length;
            }

            _CertificateChainSize = chainSize;
            _HasCertificateChain = hasChain;
            return chainSize;
        }

        /// <summary>
        /// Odhaduje nutnou velikost blobu pro PDF podpis podle zvolených parametrů.
        /// </summary>
        private int _EstimateSignatureBlobSize(PdfSignatureSubFilter subFilter, bool useTimestamp)
        {
            // Worked example for ADBE_PKCS7_DETACHED with SHA256 and no timestamp: a 3,200-byte
            // chain, a 100-byte issuer name, a 16-byte serial and a 2048-bit key give 3200 + 100 +
            // 16 + 256 + 130 = 3,702. ETSI_CADES_DETACHED adds 100 + 16 + 32*2 + 110 = 290 for the
            // signing-certificate attribute, and a timestamp adds a flat 7,000. ETSI_RFC3161
            // counts only the 7,000.
            int estSize = 0;
            if (subFilter != PdfSignatureSubFilter.ETSI_RFC3161)
            {
                if (subFilter == PdfSignatureSubFilter.ETSI_CADES_DETACHED)
                {
                    using (HashAlgorithm hash = GetHashAlgo(HashAlgorithm))
                    {
                        estSize += _SigCert.IssuerName.RawData.Length + _SigCert.GetSerialNumber().Length + hash.HashSize / 8 * 2 + 110;
                    }
                }
                else if (subFilter != PdfSignatureSubFilter.ADBE_PKCS7_DETACHED)
                {
                    // Any subfilter other than the three handled throws here, before SignPdf
                    // reserves any space.
                    throw new NotImplementedException("Podpis typu " + subFilter + " není implementován.");
                }

                // KeySize / 8 is the key length in bytes; for example, 2048 bits gives 256.
                estSize += _GetCertificateChainSize() + _SigCert.IssuerName.RawData.Length + _SigCert.GetSerialNumber().Length + _SigCert.PublicKey.Key.KeySize / 8 + 130;
            }

            if (useTimestamp)
            {
                estSize += 7000;
            }

            return estSize;
        }

        /// <summary>
        /// Convenience overloads default to no location, no forced append and the
        /// ADBE_PKCS7_DETACHED subfilter.
        /// </summary>
        public void SignPdf(Stream input, Stream output, string reason)
        {
            SignPdf(input, output, reason, null, false);
        }

        public void SignPdf(Stream input, Stream output, string reason, bool forceAppend)
        {
            SignPdf(input, output, reason, null, forceAppend);
        }

        public void SignPdf(Stream input, Stream output, string reason, string location, bool forceAppend)
        {
            SignPdf(input, output, reason, location, forceAppend, PdfSignatureSubFilter.ADBE_PKCS7_DETACHED);
        }

        /// <summary>
        /// ETSI_RFC3161 produces a document timestamp and needs only a timestamp source; the other
        /// subfilters need the signing certificate and produce a CMS signature, timestamped when a
        /// service is configured.
        /// </summary>
        public void SignPdf(Stream input, Stream output, string reason, string location, bool forceAppend, PdfSignatureSubFilter subFilter)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            if (output == null)
            {
                throw new ArgumentNullException("output");
            }

            // Validation happens before the input is parsed, so a missing certificate or timestamp
            // source fails without reading the stream.
            if (_SigCert == null && subFilter != PdfSignatureSubFilter.ETSI_RFC3161)
                throw new Exception("Není načten certifikát pro podpis");
            if (subFilter == PdfSignatureSubFilter.ETSI_RFC3161 && string.IsNullOrEmpty(TimestampUrl) && !UseDefaultTimestampSvc)
                throw new Exception("Není nastaven server pro časové značky");

            PdfReader reader = new PdfReader(input);

            /* V případě formuláře je možné, že byl PDF uzamčen - v tomto případě pro podpis je nutné PDF appendnout,
             * naopak v opačném případě je vhodnější appendování nedělat.
             */
            bool mustAppendFields = false;
            PdfObject sigFlags;
            if (reader.AcroForm != null)
            {
                sigFlags = reader.AcroForm.Get(PdfName.SIGFLAGS);
                if (sigFlags != null)
                {
                    if (sigFlags is PdfNumber)
                    {
                        // Bit 2 of /SigFlags (AppendOnly) means the document may change only by
                        // incremental update; SigFlags 3 gives 3 & 2 = 2 and forces an append,
                        // while 1 gives 0. A missing or non-numeric entry leaves append off.
                        mustAppendFields = (((PdfNumber)sigFlags).IntValue & 2) == 2;
                    }
                }
            }

            if (this.PreSignAction != null)
            {
                PreSignAction(this, reader, mustAppendFields);
            }

            // Append mode is used when SigFlags require it or the caller forces it; without it,
            // iTextSharp rewrites the file, which would invalidate earlier signatures. The '\0'
            // keeps the input's PDF version.
            PdfStamper stp = PdfStamper.CreateSignature(reader, output, '\0', null, mustAppendFields || forceAppend);
            PdfSignatureAppearance sap = stp.SignatureAppearance;
            PdfSignature dic;
            if (subFilter == PdfSignatureSubFilter.ETSI_RFC3161)
            {
                // A document timestamp dictionary of type DocTimeStamp; no certificate, reason,
                // location or visible appearance is set for it.
                dic = new PdfSignature(PdfName.ADOBE_PPKLITE, PdfName.ETSI_RFC3161);
                dic.Put(PdfName.TYPE, PdfName.DOCTIMESTAMP);
            }
            else
            {
                // The chain given to iTextSharp holds only the end certificate, which serves the
                // appearance and the CN below; which certificates go into the CMS is decided
                // separately in SignData.
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { new X509CertificateParser().ReadCertificate(_SigCert.RawData) };
                // Local machine time; this value goes to the appearance, the callback arguments
                // and the dictionary's date unless the callback changes sap.SignDate.
                DateTime signDate = DateTime.Now;
                sap.SignDate = signDate;
                sap.SetCrypto(null, chain, null, null);
                sap.Reason = reason;
                sap.Location = location;
                sap.Acro6Layers = true;

                sap.Render = PdfSignatureAppearance.SignatureRender.NameAndDescription;

                #region Specificka nastaveni jiz existujiciho prazdneho pole pro podepsaní

                // Určuje, zda se podepisuje do existujícího Signature pole. 
                // Pokud existuje v PDF pole typu Acroform:Signature, bez platného podpisu, 
                // pak je vhodné na toto pole odkázat odkazem v SignatureAppearance.
                bool usingExistingSigField = false;
                if (UseExistingSignatureField)
                {
                    #region Použití nepodepsaného existujícího Acroform:Signature pole pokud existuje

                    // The first blank signature field iTextSharp reports is reused as the visible
                    // signature; any others stay empty.
                    AcroFields acro = reader.AcroFields;
                    if (acro != null)
                    {
                        System.Collections.ArrayList sigFields = acro.GetBlankSignatureNames();
                        if (sigFields.Count > 0)
                        {
                            sap.SetVisibleSignature((string)sigFields[0]);
                            usingExistingSigField = true;
                        }
                    }

                    #endregion

                    #region Možnost podepisovat s nastavením z <image> tagu v Xfa datech

                    // experiment na podporu nastavování AcroForm:Signature pole z XFA dat.
                    if (!usingExistingSigField && acro != null && acro.Xfa != null && acro.Xfa.TemplateSom != null && acro.Xfa.TemplateSom.Name2Node != null)
                    {
                        // Falls back to the XFA template: a node whose ui element contains a
                        // signature element and that has no AcroForm field of the same name gets a
                        // new visible field laid out from its XFA geometry. Only the first match
                        // in enumeration order is used.
                        foreach (System.Collections.DictionaryEntry sEntry in acro.Xfa.TemplateSom.Name2Node)
                        {
                            string nameKey = sEntry.Key as String;
                            XmlNode fieldElem = sEntry.Value as XmlNode;

                            // local-name() makes the match independent of the XFA namespace
                            // prefix.
                            if (fieldElem.SelectSingleNode("./*[local-name()='ui']/*[local-name()='signature']") != null)
                            {
                                // Names that already exist as AcroForm fields are skipped, so the
                                // new visible field does not collide with an existing one.
                                if (!acro.Fields.ContainsKey(nameKey))
                                {
                                    SetAppearanceParametersFromXfa(reader, sap, nameKey, fieldElem);
                                    usingExistingSigField = true;
                                    break;
                                }
                            }
                        }
                    }

                    #endregion
                }

                #endregion

                #region Speciální parametry pro Signature dictionary

                if (this.ModifySignatureAppearance != null)
                {
                    ModifySignatureAppearance(this, usingExistingSigField, sap, new ModifySignatureAppearanceArgs(reader, reason, location, signDate, _SigCert));
                }

                #endregion

                #region sestaveni dictionary pro podpisy ADOBE_PKCS7_DETACHED a ETSI_CADES_DETACHED

                PdfName filter;
                switch (subFilter)
                {
                    case PdfSignatureSubFilter.ADBE_PKCS7_DETACHED:
                        filter = iTextSharp.text.pdf.PdfName.ADBE_PKCS7_DETACHED;
                        break;
                    case PdfSignatureSubFilter.ETSI_CADES_DETACHED:
                        filter = iTextSharp.text.pdf.PdfName.ETSI_CADES_DETACHED;
                        break;
                    default:
                        throw new NotImplementedException("Podpis typu " + subFilter + " není implementován.");
                }

                // The date, signer CN, reason and location are read from the appearance after the
                // callback, so callback edits are reflected; a null reason or location is left out
                // of the dictionary.
                dic = new PdfSignature(PdfName.ADOBE_PPKLITE, filter);
                dic.Date = new PdfDate(sap.SignDate);
                dic.Name = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");
                if (sap.Reason != null)
                    dic.Reason = sap.Reason;
                if (sap.Location != null)
                    dic.Location = sap.Location;

                #endregion
            }

            // Timestamping depends on the service settings, not the subfilter: any CMS signature
            // is timestamped when a URL is set or the default service is on.
            bool useTimestamp = UseDefaultTimestampSvc || !string.IsNullOrEmpty(TimestampUrl);

            sap.CryptoDictionary = dic;

            int estimatedSignBlobSize = _EstimateSignatureBlobSize(subFilter, useTimestamp);

            System.Collections.Hashtable exc = new System.Collections.Hashtable();
            // The Contents value is written as hex between angle brackets, so each byte takes two
            // characters plus two for the delimiters; an estimate of 10,702 bytes reserves 21,406.
            exc[PdfName.CONTENTS] = estimatedSignBlobSize * 2 + 2;
            sap.PreClose(exc); // rezervuje misto pro podpis, (container = exclusiveSize)

            // RangeStream yields the document bytes outside the reserved Contents placeholder,
            // which are exactly what the signature or timestamp covers.
            Stream s = sap.RangeStream;
            int capacity = 0;
            // The capacity is only a sizing hint; if reading input.Length throws, the buffer
            // starts empty and grows as needed.
            try { capacity = ((int)input.Length) + 25000; }
            catch { } // nechceme, aby nám z důvodu zjišťování délky vstupního PDF padlo podepisování
            MemoryStream ds = new MemoryStream(capacity);
            int read = 0;
            byte[] buff = new byte[0x2000];
            while ((read = s.Read(buff, 0, buff.Length)) > 0)
            {
                ds.Write(buff, 0, read);
            }
            // The range is fully copied into ds before signing, so the stream can be closed here.
            s.Close();

            byte[] byteArray;
            try
            {
                if (subFilter == PdfSignatureSubFilter.ETSI_RFC3161)
                {
                    // The whole byte range is passed, not a hash; GetPdfTimestamp hashes it to
                    // form the imprint.
                    byteArray = GetPdfTimestamp(ds.ToArray());
                }
                else
                {
                    // Detached CMS over the byte range. The whole chain is embedded only if the
                    // chain built during size estimation validated, and the ESS
                    // signing-certificate attribute is added only for CAdES.
                    byteArray = SignData(ds.ToArray(), _SigCert, _HasCertificateChain ?? false, true, subFilter == PdfSignatureSubFilter.ETSI_CADES_DETACHED);

                    if (useTimestamp)
                    {
                        // The finished CMS goes to TimestampSignature and its result replaces it,
                        // so the 7,000-byte allowance has to cover whatever that adds.
                        byteArray = TimestampSignature(byteArray);
                    }
                }
            }
            finally
            {
                // promptní uvolnění paměti uchovávající dočasná data s dokumenty
                ds.Close();
                ds.Dispose();
                ds = null;
            }

            // The array has exactly the estimated length and its unused tail stays zero, so its
            // hex form fills the placeholder reserved by PreClose exactly.
            byte[] paddedSig = new byte[estimatedSignBlobSize];

            // A result larger than the reservation cannot fit the fixed placeholder, so it raises
            // an exception carrying both sizes.
            if (byteArray.Length > estimatedSignBlobSize)
            {
                throw new Exception("Výsledná velikost podpisu překročila alokovanou délku pole. Estimate=" + estimatedSignBlobSize + ", Length=" + byteArray.Length);
            }

            System.Array.Copy(byteArray, 0, paddedSig, 0, byteArray.Length);
            PdfDictionary contentsDic = new PdfDictionary();

            contentsDic.Put(PdfName.CONTENTS, new PdfString(paddedSig).SetHexWriting(true));

            // Close writes the padded hex value into the placeholder and finishes the output.
            sap.Close(contentsDic);
        }
        
        #region Signing and Timestamping Methods

        /// <summary>
        /// Podepisuje data, která jsou předána metodě jako parametr. 
        /// </summary>
        /// <param name="msg">Data, which will be signed.</param>
        /// <param name="signerCert">Certificate of the signer (you must have the private key to this certificate to use it to sign any data).</param>
        /// <param name="includeChain">True to include the full certificate chain in the message.</param>
        /// <param name="detached">When this parameter is true, the signature is detached from the content, and the content is not included in the returned message. When this parameter is false, both the signature and the content are included in the returned message.</param>
        /// <returns>Returns the signature as a byte array.</returns>
        private byte[] SignData(byte[] msg, X509Certificate2 signerCert, bool includeChain, bool detached, bool includeSigningCertificate)
        {
            // Place message in a ContentInfo object. This is required to build a SignedCms object.
            System.Security.Cryptography.Pkcs.ContentInfo contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(msg);

            // SignedCms class for signing files.
            SignedCms signedCms = new SignedCms(contentInfo, detached);

            // Determine the certificate and signer info that will do the signing.
            CmsSigner cmsSigner = new CmsSigner(signerCert);
            // WholeChain is used only when the caller reports a validated chain; otherwise only
            // the end certificate is embedded.
            cmsSigner.IncludeOption = includeChain ? X509IncludeOption.WholeChain : X509IncludeOption.EndCertOnly;

            cmsSigner.DigestAlgorithm = new Oid(GetHashAlgoOid(HashAlgorithm));

            if (includeSigningCertificate)
            {
                Org.BouncyCastle.X509.X509Certificate bcSignerCert = new X509CertificateParser().ReadCertificate(signerCert.RawData);

                // IssuerSerial identifies the signer by issuer DN and serial number inside the ESS
                // certificate ID.
                IssuerSerial issuerSerial = new IssuerSerial(
                    new GeneralNames(new GeneralName(bcSignerCert.IssuerDN)),
                    new DerInteger(bcSignerCert.SerialNumber));

                // The certificate hash uses the same algorithm as the signature digest.
                HashAlgorithm hashAlgorithm = GetHashAlgo(HashAlgorithm);
                byte[] certHash = hashAlgorithm.ComputeHash(signerCert.RawData);
                hashAlgorithm.Dispose();

                // SHA1 uses the original signing-certificate attribute, whose ESSCertID carries a
                // SHA1 hash with no algorithm field; the other algorithms need
                // SigningCertificateV2, whose ESSCertIDv2 names the hash algorithm explicitly.
                if (HashAlgorithm == SigHashAlgorithm.SHA1)
                {
                    string oidType = PkcsObjectIdentifiers.IdAASigningCertificate.Id;

                    SigningCertificate sigCert = new SigningCertificate(new EssCertID(certHash, issuerSerial));
                    Pkcs9 signingCertAttr = new Pkcs9(oidType, sigCert.GetDerEncoded());

                    cmsSigner.SignedAttributes.Add(signingCertAttr);
                }
                else
                {

                    string oidType = PkcsObjectIdentifiers.IdAASigningCertificateV2.Id;
                    SigningCertificateV2 sigCert = new SigningCertificateV2(new EssCertIDv2[] { new EssCertIDv2(new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(GetHashAlgoOid(HashAlgorithm)), certHash, issuerSerial) });
                    Pkcs9 signingCertAttr = new Pkcs9(oidType, sigCert.GetDerEncoded());
                    cmsSigner.SignedAttributes.Add(signingCertAttr);
                }
            }

            // Sign the CMS/PKCS #7 message. The second argument is
            // needed to ask for the whole certificate chain.
            signedCms.ComputeSignature(cmsSigner, false);

            // Encode the CMS/PKCS #7 message.
            return signedCms.Encode();
        }
        /// <summary>
        /// Returns false for any data iTextSharp cannot parse, because every exception is
        /// swallowed.
        /// </summary>
        public static bool IsPDFA(byte[] data)
        {
            try
            {
                // nevalidní pdf data se ignorují
                PdfReader pdfReader = new PdfReader(data);
                bool result = IsPDFA(pdfReader);
                // promptní uvolnění dokumentu...aby se nemuselo čekat na garbage collector
                pdfReader.Close();
                return result;
            }
            catch { }
            return false;
        }
        /* Označení PDF/A v PDF:
         * Catalog/OutputIntents/Type = OutputIntent
         * Catalog/OutputIntents/S = GTS_PDFA1 */
        public static bool IsPDFA(PdfReader reader)
        {
            // Walks the catalog's OutputIntents array, resolving indirect references; the first
            // dictionary with /Type /OutputIntent and /S /GTS_PDFA1 gives true. Only the GTS_PDFA1
            // subtype is recognised.
            if (reader.Catalog.Contains(PdfName.OUTPUTINTENTS))
            {
                PdfArray outputIntents = reader.Catalog.GetAsArray(PdfName.OUTPUTINTENTS);
                if (outputIntents != null)
                {
                    for (int i = 0; i < outputIntents.Size; i++)
                    {
                        PdfDictionary temp = (PdfReader.GetPdfObjectRelease(outputIntents[i])) as PdfDictionary;
                        if (temp != null && PdfName.OUTPUTINTENT.Equals(temp.Get(PdfName.TYPE)) && PdfName.GTS_PDFA1.Equals(temp.Get(PdfName.S)))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Hashes the byte range with TimestampHashAlgorithm, or HashAlgorithm when that is null,
        /// and asks the timestamp service for a token over that imprint. The matching OID is passed
        /// so the request names the algorithm actually used.
        /// </summary>
        private byte[] GetPdfTimestamp(byte[] digest)
        {
            var hashAlgo = TimestampHashAlgorithm ?? HashAlgorithm;
            string hashAlgoOid = GetHashAlgoOid(hashAlgo);
            HashAlgorithm hash = GetHashAlgo(hashAlgo);
            byte[] tsImprint = hash.ComputeHash(digest);
            hash.Dispose();

            // The default service takes no parameters; otherwise the timestamp certificate serial,
            // credentials and URL are all passed.
            TspRequest req = UseDefaultTimestampSvc ? new TspRequest() : new TspRequest(TimestampCertSN, TimestampLogin, TimestampPassword, TimestampUrl);
            req.UseCertFromMachineStore = CertStoreLocation == StoreLocation.LocalMachine;

            return req.GetDigitalTimestamp(tsImprint, hashAlgoOid);
        }

        #endregion

        /// <summary>
        /// Returns a new instance that the caller disposes; it maps the same four values as
        /// GetHashAlgoOid, so the two must be changed together.
        /// </summary>
        private System.Security.Cryptography.HashAlgorithm GetHashAlgo(SigHashAlgorithm algo)
        {
            switch (algo)
            {
                case SigHashAlgorithm.SHA1:
                    return SHA1.Create();
                case SigHashAlgorithm.SHA256:
                    return SHA256.Create();
                case SigHashAlgorithm.SHA384:
                    return SHA384.Create();
                case SigHashAlgorithm.SHA512:
                    return SHA512.Create();
                default:
                    throw new NotImplementedException("Unsupported hash algorithm.");
            }
        }

        /// <summary>
        /// The OIDs come from BouncyCastle: the OIW identifier for SHA1 and the NIST identifiers
        /// for the SHA-2 family. SignData uses the same strings for both the .NET Oid and the
        /// BouncyCastle AlgorithmIdentifier.
        /// </summary>
        private string GetHashAlgoOid(SigHashAlgorithm algo)
        {
            switch (algo)
            {
                case SigHashAlgorithm.SHA1:
                    return OiwObjectIdentifiers.IdSha1.Id;
                case SigHashAlgorithm.SHA256:
                    return NistObjectIdentifiers.IdSha256.Id;
                case SigHashAlgorithm.SHA384:
                    return NistObjectIdentifiers.IdSha384.Id;
                case SigHashAlgorithm.SHA512:
                    return NistObjectIdentifiers.IdSha512.Id;
                default:
                    throw new NotImplementedException("Unsupported hash algorithm.");
            }
        }

        /// <summary>
        /// Wraps a DER-encoded timestamp token as an attribute vector: one SEQUENCE of the
        /// signature-timestamp-token OID and a SET holding the token's top-level sequence. Null
        /// input returns null, and a token that does not start with an ASN.1 SEQUENCE makes the
        /// cast throw.
        /// </summary>
        private Org.BouncyCastle.Asn1.Asn1EncodableVector BuildUnauthenticatedAttributes(byte[] timeStampToken)
        {
            if (timeStampToken == null)
            {
                return null;
            }

            string oidString = PkcsObjectIdentifiers.IdAASignatureTimeStampToken.Id;
            Asn1InputStream tempstream = new Asn1InputStream(new System.IO.MemoryStream(timeStampToken));

            Asn1EncodableVector baseVector = new Asn1EncodableVector();
            Asn1EncodableVector timestampVector = new Asn1EncodableVector();
            timestampVector.Add(new DerObjectIdentifier(oidString));
            Asn1Sequence seq = (Asn1Sequence)tempstream.ReadObject();
            timestampVector.Add(new Org.BouncyCastle.Asn1.DerSet(seq));
            baseVector.Add(new DerSequence(timestampVector));

            return baseVector;
        }


        /// <summary>
        /// Places a new visible signature field on page 1 from the XFA field's x, y, w, h and
        /// margin attributes, and takes the typeface, alignment and name from its children. A parse
        /// failure inside the try stops further parsing, but the values gathered so far, zero by
        /// default, are still applied.
        /// </summary>
        private void SetAppearanceParametersFromXfa(PdfReader reader, PdfSignatureAppearance sap, string nameKey, XmlNode fieldElem)
        {
            // Dle Xfa by měla být všechna geometrie absolutní a stačit s celkovým layoutem.
            // Těchto hodnot se budu držet.
            int pageNo = 1;
            Rectangle docSize = reader.GetPageSizeWithRotation(pageNo);

            float fLeft = 0;
            float fTop = 0;
            float fWidth = 0;
            float fHeight = 0;

            String sName = null;
            String sFontName = null;
            int layer2TextVAlign = Element.ALIGN_TOP;
            int layer2TextAlign = Element.ALIGN_LEFT;

            try
            {
                // XFA y runs down from the top of the enclosing subform, and PDF y runs up from
                // the bottom. So y is flipped against the nearest ancestor subform with an h
                // attribute, or the page height if there is none. With a subform h of 297mm
                // (841.89pt) and a field y of 20mm (56.69pt), fTop is 785.2pt.
                float fParentH = docSize.Height;
                // výšku nadřazeného prostoru bereme z nejbližšího "subform" s atributem h
                for (XmlNode p = fieldElem.ParentNode; p != null; p = p.ParentNode)
                {
                    if (p.NodeType == XmlNodeType.Element && p.Name == "subform")
                    {
                        if (p.Attributes["h"] != null)
                        {
                            fParentH = ConvertSizeToPT(p.Attributes["h"].InnerText);
                            break;
                        }
                    }
                }

                fLeft = ConvertSizeToPT(fieldElem.Attributes["x"].InnerText);
                fTop = fParentH - ConvertSizeToPT(fieldElem.Attributes["y"].InnerText);
                fWidth = ConvertSizeToPT(fieldElem.Attributes["w"].InnerText);
                fHeight = ConvertSizeToPT(fieldElem.Attributes["h"].InnerText);

                // Odchylky nastavíme na velikost elementu.
                XmlNode margin = fieldElem.SelectSingleNode("./*[local-name()='margin']");
                // Insets shrink the box: a left inset moves the left edge right and a top inset
                // moves the top edge down, while right and bottom insets only reduce width and
                // height. With x 10pt, w 100pt, leftInset 2pt and rightInset 3pt, the box has left
                // 12pt and width 95pt.
                if (margin != null)
                {
                    if (margin.Attributes["leftInset"] != null)
                    {
                        float fLeftInset = ConvertSizeToPT(margin.Attributes["leftInset"].InnerText);
                        fLeft += fLeftInset;
                        fWidth -= fLeftInset;
                    }

                    if (margin.Attributes["rightInset"] != null)
                    {
                        float fRightInset = ConvertSizeToPT(margin.Attributes["rightInset"].InnerText);
                        fWidth -= fRightInset;
                    }

                    if (margin.Attributes["topInset"] != null)
                    {
                        float fTopInset = ConvertSizeToPT(margin.Attributes["topInset"].InnerText);
                        fTop -= fTopInset;
                        fHeight -= fTopInset;
                    }

                    if (margin.Attributes["bottomInset"] != null)
                    {
                        float fBottomInset = ConvertSizeToPT(margin.Attributes["bottomInset"].InnerText);
                        fHeight -= fBottomInset;
                    }
                }

                XmlNode fontNode = fieldElem.SelectSingleNode("./*[local-name()='font']/@typeface");
                if (fontNode != null)
                {
                    sFontName = fontNode.InnerText;
                }

                // vertikální zarovnání je Y pozice
                XmlNode alignNode = fieldElem.SelectSingleNode("./*[local-name()='para']/@vAlign");
                if (alignNode != null)
                {
                    // Unrecognised values keep the defaults of top and left.
                    switch (alignNode.InnerText)
                    {
                        case "top":
                            layer2TextVAlign = Element.ALIGN_TOP;
                            break;
                        case "middle":
                            layer2TextVAlign = Element.ALIGN_MIDDLE;
                            break;
                        case "bottom":
                            layer2TextVAlign = Element.ALIGN_BOTTOM;
                            break;
                    }
                }

                // horizontální zarovnání je X pozice
                alignNode = fieldElem.SelectSingleNode("./*[local-name()='para']/@hAlign");
                if (alignNode != null)
                {
                    switch (alignNode.InnerText)
                    {
                        case "left":
                            layer2TextAlign = Element.ALIGN_LEFT;
                            break;
                        case "center":
                            layer2TextAlign = Element.ALIGN_CENTER;
                            break;
                        case "right":
                            layer2TextAlign = Element.ALIGN_RIGHT;
                            break;
                        case "justify":
                            layer2TextAlign = Element.ALIGN_JUSTIFIED;
                            break;
                        case "justifyAll":
                            layer2TextAlign = Element.ALIGN_JUSTIFIED_ALL;
                            break;
                    }
                }

                // Jméno pole se použije jako AlternateName
                if (fieldElem.Attributes["name"] != null)
                {
                    sName = fieldElem.Attributes["name"].InnerText;
                }
            }
            catch { }

            // iTextSharp rectangles run from lower-left to upper-right, so the bottom is fTop -
            // fHeight; nameKey becomes the new field's name.
            sap.SetVisibleSignature(new Rectangle(fLeft, fTop - fHeight, fLeft + fWidth, fTop), pageNo, nameKey);
            if (sFontName != null)
            {
                RegisterFontDirectoriesOnce();
                // Looking up a font by typeface name needs the system directories registered
                // first; the font is requested with Identity-H encoding and is not embedded.
                sap.Layer2Font = FontFactory.GetFont(sFontName, BaseFont.IDENTITY_H, false);
            }
            sap.Layer2TextAlignment = layer2TextAlign ;
            sap.Layer2TextVAlignment = layer2TextVAlign;
            // AlternateName stays null when the XFA field has no name attribute.
            sap.AlternateName = sName;
        }

        /// <summary>
        /// Converts an XFA measurement to points at 72 per inch, parsing with the invariant culture
        /// so a dot is always the decimal separator. For example, "25.4mm" gives 72, "0.5in" gives
        /// 36 and "12pt" stays 12. Only lowercase mm, in and pt suffixes are accepted; anything
        /// else, including a bare number, throws ArgumentException.
        /// </summary>
        private float ConvertSizeToPT(string sizeStr)
        {
            double dSizePT;

            if (sizeStr.EndsWith("mm"))
            {
                sizeStr = sizeStr.Substring(0, sizeStr.Length - 2);
                double dSizeStr = Convert.ToDouble(sizeStr, System.Globalization.CultureInfo.InvariantCulture);
                dSizePT = dSizeStr / 25.4 * 72;
            }
            else if (sizeStr.EndsWith("in"))
            {
                sizeStr = sizeStr.Substring(0, sizeStr.Length - 2);
                double dSizeStr = Convert.ToDouble(sizeStr, System.Globalization.CultureInfo.InvariantCulture);
                dSizePT = dSizeStr * 72;
            }
            else if (sizeStr.EndsWith("pt"))
            {
                sizeStr = sizeStr.Substring(0, sizeStr.Length - 2);
                double dSizeStr = Convert.ToDouble(sizeStr, System.Globalization.CultureInfo.InvariantCulture);
                dSizePT = dSizeStr;
            }
            else
            {
                throw new ArgumentException("Unknown units of measure: " + sizeStr);
            }

            return (float)dSizePT;
        }
    }
}
