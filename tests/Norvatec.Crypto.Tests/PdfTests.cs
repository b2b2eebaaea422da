/*
 * Signs PDFs built by TestPdf through PdfSigner and checks the result with PdfVerify and the
 * iTextSharp reader. The cases cover a second signature added to an already signed file, files
 * with object and cross-reference streams, signing into an empty AcroForm field and into an XFA
 * field, PDF/A detection, and rejection of bad input and arguments. Signing finds its certificate
 * in the current user store by serial number, so the TestKeys certificates and their private keys
 * must be installed there. The internal Sign helper runs the optional setup callback before
 * SignPdf, so the signing callbacks are in place before signing starts.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using iTextSharp.text.pdf;
using Xunit;

namespace Norvatec.Crypto.Tests
{
    public class PdfTests
    {
        internal static byte[] Sign(byte[] pdf, X509Certificate2 cert, SigHashAlgorithm hash, PdfSignatureSubFilter subFilter, Action<PdfSigner> setup = null)
        {
            // Arguments passed as null are ones these tests leave unset; only the serial number
            // and hash algorithm vary.
            PdfSigner signer = new PdfSigner(StoreLocation.CurrentUser, cert.SerialNumber, null, null, null, null, hash);
            if (setup != null)
                setup(signer);
            MemoryStream output = new MemoryStream();
            signer.SignPdf(new MemoryStream(pdf), output, "Schváleno", "Praha", false, subFilter);
            return output.ToArray();
        }

        [Fact]
        public void SignsTwiceAndVerifiesBothSignatures()
        {
            // The second pass signs a file that is already signed, using a different hash and
            // subfilter so both code paths are covered together.
            byte[] once = Sign(TestPdf.Build(), TestKeys.Signer, SigHashAlgorithm.SHA256, PdfSignatureSubFilter.ADBE_PKCS7_DETACHED);
            byte[] twice = Sign(once, TestKeys.SecondSigner, SigHashAlgorithm.SHA512, PdfSignatureSubFilter.ETSI_CADES_DETACHED);

            VerifySignatureResponse res = new PdfVerify().Verify(twice);
            Assert.True(res.IsSigned);
            Assert.Equal(2, res.SignatureInfos.Count);
            Assert.Contains("CN=Second Signer", res.SignatureInfos[0].Signer); // covers the whole file
            Assert.Equal(TestKeys.SecondSigner.SerialNumber, res.SignatureInfos[0].CertNumber);
            Assert.Contains("CN=Test Signer", res.SignatureInfos[1].Signer);
            Assert.Equal(TestKeys.Signer.SerialNumber, res.SignatureInfos[1].CertNumber);
            foreach (SignatureInfo si in res.SignatureInfos)
            {
                Assert.True(si.SignatureOK);
                Assert.False(si.IsTimestampOnly);
                // PDF signing times are compared with local time, unlike the CMS tests, which use
                // UTC.
                Assert.InRange(si.SignTime.Value, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5));
                Assert.Equal(QTimestampState.NoSign, si.QTSState);
                Assert.False(si.CertState.IsIssuedByTrustedAuthority);
            }

            byte[] changed = (byte[])twice.Clone();
            // Changes the first byte of the first "595" in the file to '4'. The test expects that
            // byte to lie in the range both signatures cover, so both must fail.
            changed[Encoding.Latin1.GetString(changed).IndexOf("595", StringComparison.Ordinal)] = (byte)'4';
            res = PdfVerify.VerifyPdfSignature(changed);
            Assert.False(res.SignatureInfos[0].SignatureOK);
            Assert.False(res.SignatureInfos[1].SignatureOK);
        }

        [Fact]
        public void SignsTwiceAFileWithObjectAndCrossReferenceStreams()
        {
            byte[] once = Sign(TestPdf.BuildWithStreams(), TestKeys.Signer, SigHashAlgorithm.SHA256, PdfSignatureSubFilter.ADBE_PKCS7_DETACHED);
            byte[] twice = Sign(once, TestKeys.SecondSigner, SigHashAlgorithm.SHA256, PdfSignatureSubFilter.ETSI_CADES_DETACHED);

            VerifySignatureResponse res = new PdfVerify().Verify(twice);
            Assert.True(res.IsValidFormat);
            // Signatures are listed newest first: the second signer comes before the first.
            Assert.Equal(new[] { TestKeys.SecondSigner.SerialNumber, TestKeys.Signer.SerialNumber }, res.SignatureInfos.ConvertAll(si => si.CertNumber));
            Assert.All(res.SignatureInfos, si => Assert.True(si.SignatureOK));
        }

        [Fact]
        public void SignsIntoBlankFieldAndXfaFieldWithCallbacks()
        {
            // Object 4 is an unsigned /Sig widget that is listed both in the form's fields and in
            // the page's annotations, which makes it a blank signature field.
            byte[] blank = TestPdf.Build("/AcroForm << /Fields [4 0 R] >>", "/Annots [4 0 R]", "",
                "<< /FT /Sig /T (Podpis1) /Type /Annot /Subtype /Widget /Rect [100 100 300 150] /P 3 0 R >>");
            PdfReader preSignReader = null;
            PdfSignatureAppearance modified = null;
            byte[] signed = Sign(blank, TestKeys.Signer, SigHashAlgorithm.SHA1, PdfSignatureSubFilter.ADBE_PKCS7_DETACHED, s =>
            {
                // Both callbacks only store what they receive, and the NotNull checks below prove
                // that they ran. The appearance callback must report an existing field, get the
                // same reader that PreSignAction saw, and see one page.
                s.PreSignAction = (sender, reader, mustAppend) => preSignReader = reader;
                s.ModifySignatureAppearance = (sender, existing, sap, args) =>
                {
                    Assert.True(existing);
                    Assert.Same(preSignReader, args.Reader);
                    Assert.Equal(1, args.PdfPageCount);
                    modified = sap;
                };
            });
            Assert.NotNull(preSignReader);
            Assert.NotNull(modified);
            AcroFields fields = new PdfReader(signed).AcroFields;
            // The existing field name is reused and no blank field remains after signing.
            Assert.Equal(new ArrayList { "Podpis1" }, fields.GetSignatureNames());
            Assert.Empty(fields.GetBlankSignatureNames());
            Assert.True(PdfVerify.VerifyPdfSignature(signed).SignatureInfos[0].SignatureOK);

            string xfa = "<xdp:xdp xmlns:xdp=\"http://ns.adobe.com/xdp/\"><template xmlns=\"http://www.xfa.org/schema/xfa-template/2.8/\">" +
                "<subform name=\"form1\" h=\"297mm\"><field name=\"Podpis\" x=\"20mm\" y=\"30mm\" w=\"60mm\" h=\"20mm\">" +
                "<ui><signature/></ui><para hAlign=\"center\" vAlign=\"middle\"/></field></subform></template></xdp:xdp>";
            // The declared /Length uses the character count, which equals the byte count only
            // because the XFA text is ASCII.
            byte[] xfaPdf = TestPdf.Build("/AcroForm << /Fields [] /XFA 4 0 R >>", "", "", "<< /Length " + xfa.Length + " >>\nstream\n" + xfa + "\nendstream");
            signed = Sign(xfaPdf, TestKeys.Signer, SigHashAlgorithm.SHA384, PdfSignatureSubFilter.ADBE_PKCS7_DETACHED);

            fields = new PdfReader(signed).AcroFields;
            Assert.Equal(new ArrayList { "form1.Podpis" }, fields.GetSignatureNames());
            PdfArray rect = (PdfArray)((PdfDictionary)fields.Fields["form1.Podpis"]).Get(new PdfName("Rect"));
            // At 72/25.4 points per mm, x = 20 mm is 56.7 pt and 20 + 60 mm is 226.8 pt. The y
            // value of 30 mm is measured down from a top edge near 842 pt, which gives about 756.9
            // pt, and 20 mm lower gives about 700.2 pt. Cut to integers, these become 56, 226, 756
            // and 700.
            Assert.Equal(new[] { 56, 700, 226, 756 }, new[] { ((PdfNumber)rect[0]).IntValue, ((PdfNumber)rect[1]).IntValue, ((PdfNumber)rect[2]).IntValue, ((PdfNumber)rect[3]).IntValue });
            Assert.True(PdfVerify.VerifyPdfSignature(signed).SignatureInfos[0].SignatureOK);
        }

        [Fact]
        public void TellsPdfA()
        {
            // Only an OutputIntent with subtype GTS_PDFA1 counts as PDF/A, in both file layouts,
            // and input that is not a PDF yields false instead of throwing.
            Assert.True(PdfSigner.IsPDFA(TestPdf.Build("/OutputIntents [<< /Type /OutputIntent /S /GTS_PDFA1 >>]")));
            Assert.False(PdfSigner.IsPDFA(TestPdf.Build("/OutputIntents [<< /Type /OutputIntent /S /GTS_PDFX >>]")));
            Assert.False(PdfSigner.IsPDFA(TestPdf.Build()));
            Assert.True(PdfSigner.IsPDFA(TestPdf.BuildWithStreams("/OutputIntents [<< /Type /OutputIntent /S /GTS_PDFA1 >>]")));
            Assert.False(PdfSigner.IsPDFA(Encoding.ASCII.GetBytes("no PDF")));
        }

        [Fact]
        public void VerifyRejectsBadInput()
        {
            PdfVerify verifier = new PdfVerify();
            Assert.False(verifier.Verify(Encoding.ASCII.GetBytes("no PDF at all")).IsValidFormat);
            VerifySignatureResponse unsigned = verifier.Verify(TestPdf.Build());
            Assert.False(unsigned.IsSigned);
            Assert.True(unsigned.IsValidFormat);
            // An encrypted file with the Standard filter surfaces the reader's
            // BadPasswordException instead of being reported as an invalid format.
            Assert.Throws<BadPasswordException>(() => verifier.Verify(TestPdf.Build("", "", "/Encrypt 4 0 R", "<< /Filter /Standard /V 1 /R 2 >>")));
            Assert.True(verifier.CanHandle("Smlouva.PDF"));
            Assert.False(verifier.CanHandle("smlouva.eml"));
        }

        [Fact]
        public void SignPdfRefusesMissingCertificateAndStream()
        {
            // A null serial is accepted by the constructor, and the missing certificate is
            // reported only when SignPdf runs.
            Exception noCert = Assert.Throws<Exception>(() => new PdfSigner(StoreLocation.CurrentUser, null).SignPdf(new MemoryStream(TestPdf.Build()), new MemoryStream(), "x"));
            Assert.Equal("Není načten certifikát pro podpis", noCert.Message);
            PdfSigner signer = new PdfSigner(StoreLocation.CurrentUser, TestKeys.Signer.SerialNumber);
            // The null checks on the streams name their parameters, input and output.
            Assert.Equal("input", Assert.Throws<ArgumentNullException>(() => signer.SignPdf(null, new MemoryStream(), "x")).ParamName);
            Assert.Equal("output", Assert.Throws<ArgumentNullException>(() => signer.SignPdf(new MemoryStream(), null, "x")).ParamName);
        }
    }
}
