/*
 * Verifies the signatures in the one file named on the command line and prints what was found. The
 * verifiers are asked in a fixed order whether they take the path, and the first that does gets
 * the whole file's bytes. The exit code is 1 for a usage error, an unrecognised kind of file or a
 * missing file. It is 0 once the report is printed, even when the file turns out unsigned.
 */
using System;
using System.IO;
using Norvatec.Crypto;

namespace Norvatec.Crypto.Example
{
    /// <summary>
    /// Ověří podpisy souboru (PE, PDF, e-mail): dotnet run --project example -- signed.pdf
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FILE");
                return 1;
            }

            string path = args[0];
            ISigVerify verifier = null;
            // CanHandle gets only the path, so a verifier is chosen before the file is checked to
            // exist. A path that several verifiers claim goes to the earliest one in this array.
            foreach (ISigVerify v in new ISigVerify[] { new AuthenticodePEVerify(), new PdfVerify(), new EmailVerify() })
            {
                if (v.CanHandle(path))
                {
                    verifier = v;
                    break;
                }
            }
            if (verifier == null)
            {
                Console.Error.WriteLine(path + ": no verifier takes this kind of file");
                return 1;
            }
            if (!File.Exists(path))
            {
                Console.Error.WriteLine(path + ": file not found");
                return 1;
            }

            VerifySignatureResponse res = verifier.Verify(File.ReadAllBytes(path));
            Console.WriteLine("IsSigned: " + res.IsSigned + ", IsValidFormat: " + res.IsValidFormat);
            foreach (SignatureInfo si in res.SignatureInfos)
            {
                Console.WriteLine();
                Console.WriteLine("SignatureOK: " + si.SignatureOK);
                Console.WriteLine("Signer:      " + si.Signer);
                Console.WriteLine("Issuer:      " + si.Issuer);
                Console.WriteLine("CertNumber:  " + si.CertNumber);
                Console.WriteLine("SignTime:    " + si.SignTime);
                Console.WriteLine("QTSState:    " + si.QTSState);
                Console.WriteLine("QTSTime:     " + si.QTSTime);
                Console.WriteLine("CertState:   " + si.CertState);
            }
            return 0;
        }
    }
}
