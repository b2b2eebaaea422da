/*
 * Verifies S/MIME signatures by locating the CMS data in a message and handing it to PKCSHelper.
 * Raw DER is passed on as is, and text without headers is taken as Base64. A pkcs7-mime body is
 * decoded by its transfer encoding. A multipart/signed message is split at its boundary into the
 * signed first part and the detached signature. Any exception yields a response marked unsigned
 * and of invalid format.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Norvatec.Crypto
{
    public partial class EmailVerify
    {
        /// <summary>
        /// Ověří S/MIME podpis zprávy: multipart/signed (oddělený podpis nad první částí),
        /// application/(x-)pkcs7-mime nebo samotný .p7m (podpis s obsahem).
        /// </summary>
        public static VerifySignatureResponse VerifySMIMESignature(byte[] data)
        {
            try
            {
                // A DER SEQUENCE begins with tag byte 0x30, which tells a binary .p7m from text.
                if (data.Length > 0 && data[0] == 0x30) // samotný .p7m v DER
                {
                    return PKCSHelper.VerifySignedData(data);
                }

                string text = Encoding.Latin1.GetString(data);
                string contentType, transferEncoding, body;
                if (!ParseEntity(text, out contentType, out transferEncoding, out body))
                {
                    return PKCSHelper.VerifySignedData(Convert.FromBase64String(body)); // .p7m v Base64
                }

                string type = (contentType ?? "text/plain").Split(';')[0].Trim().ToLowerInvariant();
                if (type == "application/pkcs7-mime" || type == "application/x-pkcs7-mime")
                {
                    return PKCSHelper.VerifySignedData(DecodeBody(body, transferEncoding));
                }
                if (type != "multipart/signed")
                {
                    return new VerifySignatureResponse { IsSigned = false };
                }

                // The delimiter includes the preceding newline, so the boundary text inside a line
                // is not matched. The newline prepended to the body on the next line lets a
                // delimiter on the first line be found as well.
                string delimiter = "\n--" + Regex.Match(contentType, "boundary\\s*=\\s*\"?([^\";\\r\\n]+)\"?", RegexOptions.IgnoreCase).Groups[1].Value;
                body = "\n" + body;
                // Example: with boundary b, the signed part starts after the line holding the
                // first "\n--b" and ends just before the next one. Its last line break therefore
                // belongs to the delimiter, and TrimEnd drops the leftover CR.
                int start = body.IndexOf('\n', body.IndexOf(delimiter) + 1) + 1;
                int end = body.IndexOf(delimiter, start);
                string signedPart = body.Substring(start, end - start).TrimEnd('\r');
                // Text with bare LF line ends is turned into CRLF, the canonical form S/MIME
                // signs. Text with any CR is left as it is.
                if (!signedPart.Contains("\r"))
                {
                    signedPart = signedPart.Replace("\n", "\r\n");
                }

                start = body.IndexOf('\n', end + 1) + 1;
                end = body.IndexOf(delimiter, start);
                string sigType, sigEncoding, sigBody;
                ParseEntity(body.Substring(start, end - start), out sigType, out sigEncoding, out sigBody);

                return PKCSHelper.VerifyDetachedSignature(Encoding.Latin1.GetBytes(signedPart), DecodeBody(sigBody, sigEncoding));
            }
            catch
            {
                return new VerifySignatureResponse { IsSigned = false, IsValidFormat = false };
            }
        }

        private static bool ParseEntity(string text, out string contentType, out string transferEncoding, out string body)
        {
            contentType = null;
            transferEncoding = null;
            Match headerEnd = Regex.Match(text, "\r?\n\r?\n");
            // Text with no blank line, or whose first line does not start with a header name and a
            // colon, is treated as a bare body.
            if (!headerEnd.Success || !Regex.IsMatch(text, "^[!-9;-~]+:"))
            {
                body = text;
                return false;
            }

            body = text.Substring(headerEnd.Index + headerEnd.Length);
            // Folded header lines are joined first, so a Content-Type whose boundary sits on a
            // continuation line is read whole.
            string headers = Regex.Replace(text.Substring(0, headerEnd.Index), "\r?\n[ \t]+", " ");
            foreach (string line in headers.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    continue;
                string name = line.Substring(0, colon).Trim().ToLowerInvariant();
                if (name == "content-type")
                    contentType = line.Substring(colon + 1).Trim();
                else if (name == "content-transfer-encoding")
                    transferEncoding = line.Substring(colon + 1).Trim().ToLowerInvariant();
            }
            return true;
        }

        private static byte[] DecodeBody(string body, string transferEncoding)
        {
            if (transferEncoding == "base64")
            {
                return Convert.FromBase64String(Regex.Replace(body, "\\s", ""));
            }
            // Any other encoding, quoted-printable included, gives the text's bytes unchanged.
            return Encoding.Latin1.GetBytes(body);
        }
    }
}
