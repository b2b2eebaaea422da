/*
 * Unwraps an OpenPGP message into its literal payload bytes, optionally decrypting it with a
 * secret key ring and checking its signatures against a public key ring. The byte-array overload
 * only wraps its inputs in streams. The stream overload peels layers in a fixed order: one
 * public-key encryption layer, then at most one compression layer, then a flat scan that collects
 * one literal body plus any signature and one-pass signature lists. Integrity and signature checks
 * run only after the payload has been read, and every problem is raised as an exception rather
 * than returned as a status.
 */
using System;
using System.Linq;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System.IO;

namespace Norvatec.Crypto
{
    /// <summary>
    /// Class contains PGP (OpenPGP) helper methods
    /// </summary>
    public class PGPHelper
    {
        /// <summary>
        /// Unpack PGP data
        /// </summary>
        /// <param name="data">Raw data</param>
        /// <param name="signatureKeyRing">Signature verification keys (or NULL for no verification)</param>
        /// <param name="decryptionKeyRing">Decryption keys (or NULL for no decryption)</param>
        /// <param name="decryptionKeyPwd">Decryption key passphrase</param>
        /// <returns>Unpacked data</returns>
        public static byte[] UnpackData(byte[] data, byte[] signatureKeyRing,
            byte[] decryptionKeyRing, string decryptionKeyPwd)
        {
            // Null key-ring arrays stay null rather than becoming empty streams, so the stream
            // overload still skips decryption or signature checking for them.
            return UnpackData(new MemoryStream(data),
                signatureKeyRing == null ? null : new MemoryStream(signatureKeyRing),
                decryptionKeyRing == null ? null : new MemoryStream(decryptionKeyRing),
                decryptionKeyPwd);
        }

        /// <summary>
        /// Unpack PGP data
        /// </summary>
        /// <param name="data">Raw data stream</param>
        /// <param name="signatureKeyRing">Signature verification keys stream (or NULL for no verification)</param>
        /// <param name="decryptionKeyRing">Decryption keys stream (or NULL for no decryption)</param>
        /// <param name="decryptionKeyPwd">Decryption key passphrase</param>
        /// <returns>Unpacked data</returns>
        public static byte[] UnpackData(Stream data,
            Stream signatureKeyRing, Stream decryptionKeyRing, string decryptionKeyPwd)
        {
            // GetDecoderStream accepts both ASCII-armored and binary input, so the data and key
            // rings may arrive in either form.
            PgpObjectFactory objectFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(data));
            PgpObject nextObject = objectFactory.NextPgpObject();
            PgpPublicKeyEncryptedData pkEncryptedData = null;
            // Encrypted input must come with a secret key ring; only the first object in that key
            // stream is read, and it must be a secret key ring.
            if (nextObject is PgpEncryptedDataList)
            {
                if (decryptionKeyRing == null)
                    throw new ArgumentNullException("decryptionKeyRing", "Pgp data is encrypted, please specify decryption key");
                PgpObjectFactory keyObjectFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(decryptionKeyRing));
                PgpSecretKeyRing secretKeyRing = keyObjectFactory.NextPgpObject() as PgpSecretKeyRing;
                if (secretKeyRing == null)
                    throw new ArgumentException("Key object doesn't contain PgpSecretKeyRing", "decryptionKeyRing");
                // The flag stays true until the first encrypted-data object is handled. A second
                // object therefore throws, and a flag still true after the loop means the list
                // held no object at all.
                bool dataDecrypted = true;
                PgpEncryptedDataList encryptedDataList = (PgpEncryptedDataList)nextObject;
                foreach (PgpPublicKeyEncryptedData encryptedData in encryptedDataList.GetEncryptedDataObjects())
                {
                    if (!dataDecrypted)
                        throw new ArgumentException("Multiple PgpPublicKeyEncryptedData not supported", "data");
                    dataDecrypted = false;

                    PgpSecretKey decryptionKey = secretKeyRing.GetSecretKey(encryptedData.KeyId);
                    if (decryptionKey == null)
                        throw new ArgumentException("Secret key not found on PgpSecretKeyRing - Key ID " + encryptedData.KeyId, "decryptionKeyRing");
                    // A null passphrase is passed on as a null char array instead of failing on
                    // ToCharArray.
                    PgpPrivateKey privateKey = decryptionKey.ExtractPrivateKey(decryptionKeyPwd == null ? null : decryptionKeyPwd.ToCharArray());
                    PgpObjectFactory embeddedObjectFactory = new PgpObjectFactory(encryptedData.GetDataStream(privateKey));
                    nextObject = embeddedObjectFactory.NextPgpObject();
                    // From here on the decrypted inner stream replaces the outer one, so the
                    // compression and scan steps below read plaintext packets; the encrypted-data
                    // object is kept for the integrity check after that stream is drained.
                    pkEncryptedData = encryptedData;
                    objectFactory = embeddedObjectFactory;
                }
                if (dataDecrypted)
                    throw new ArgumentException("PgpPublicKeyEncryptedData not found", "data");
            }

            PgpOnePassSignatureList onePassSignatureList = null;
            PgpSignatureList signatureList = null;

            byte[] rawData = null;

            // Only one compression layer is unwrapped; any further compressed object would reach
            // the scan loop as an unrecognized type and be passed over.
            if (nextObject is PgpCompressedData)
            {
                PgpCompressedData compresedData = (PgpCompressedData)nextObject;
                objectFactory = new PgpObjectFactory(compresedData.GetDataStream());
                nextObject = objectFactory.NextPgpObject();
            }
            // The do-while also handles the object already fetched above, skips objects of other
            // types and rejects a repeated signature list, one-pass list or literal body. Example:
            // one-pass list, literal data, signature list fills all three variables in three
            // passes.
            do
            {
                if (nextObject is PgpSignatureList)
                {
                    if (signatureList != null)
                        throw new PgpObjectStructureException("Multiple PgpSignatureList not supported");
                    signatureList = (PgpSignatureList)nextObject;
                }
                else if (nextObject is PgpOnePassSignatureList)
                {
                    if (onePassSignatureList != null)
                        throw new PgpObjectStructureException("Multiple PgpOnePassSignatureList not supported");
                    onePassSignatureList = (PgpOnePassSignatureList)nextObject;
                }
                else if (nextObject is PgpLiteralData)
                {
                    if (rawData != null)
                        throw new PgpObjectStructureException("Multiple PgpLiteralData not supported");
                    PgpLiteralData literalData = (PgpLiteralData)nextObject;
                    // The literal body is read in full before the factory is asked for the next
                    // object, because trailing signature packets follow it in the same stream.
                    rawData = _ReadRawData(literalData.GetInputStream());
                }
                nextObject = objectFactory.NextPgpObject();
            } while (nextObject != null);

            if (rawData == null)
                throw new PgpObjectStructureException("PgpLiteralData not found");

            // The integrity check of decrypted data runs only now, after the loop has drained the
            // decrypted stream.
            if (pkEncryptedData != null && !pkEncryptedData.Verify())
                throw new PgpObjectStructureException("Invalid encrypted data - Key ID " + pkEncryptedData.KeyId);

            // Without a public key ring, signatures are neither required nor checked and the
            // payload is returned as read.
            if (signatureKeyRing != null)
            {
                if (signatureList == null)
                    throw new PgpObjectStructureException("SignatureList not found");

                // As with decryption, only the first object in the key stream is read and it must
                // be a public key ring; every signer's key ID must be found in it.
                PgpObjectFactory keyObjectFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(signatureKeyRing));
                PgpPublicKeyRing publicKeyRing = keyObjectFactory.NextPgpObject() as PgpPublicKeyRing;
                if (publicKeyRing == null)
                    throw new ArgumentException("Key object doesn't contain PgpPublicKeyRing", "signatureKeyRing");

                if (signatureList.Count <= 0)
                    throw new PgpObjectStructureException("SignatureList is empty");
                // Each signature is checked over the literal body bytes alone, using the ring key
                // with the same key ID; one failing signature fails the whole call.
                for (int i = 0; i < signatureList.Count; i++)
                {
                    PgpSignature signature = signatureList[i];
                    PgpPublicKey publicKey = publicKeyRing.GetPublicKey(signature.KeyId);
                    if (publicKey == null)
                        throw new ArgumentException("Public key not found on PgpPublicKeyRing - Key ID " + signature.KeyId, "signatureKeyRing");
                    signature.InitVerify(publicKey);
                    signature.Update(rawData);
                    if (!signature.Verify())
                        throw new PgpObjectStructureException("Invalid signature - Key ID " + signature.KeyId);
                }
                // One-pass signatures are optional, but when present their count must equal the
                // signature list's and they pair up by index. Example: with two of each, one-pass
                // entry 1 must carry the key ID of signature 1 and is verified against it.
                if (onePassSignatureList != null)
                {
                    if (onePassSignatureList.Count <= 0)
                        throw new PgpObjectStructureException("OnePassSignatureList is empty");
                    if (onePassSignatureList.Count != signatureList.Count)
                        throw new PgpObjectStructureException("OnePassSignatureList and SignatureList length does not match");
                    for (int i = 0; i < onePassSignatureList.Count; i++)
                    {
                        PgpOnePassSignature signature = onePassSignatureList[i];
                        PgpPublicKey publicKey = publicKeyRing.GetPublicKey(signature.KeyId);
                        if (publicKey == null)
                            throw new ArgumentException("Public key not found on PgpPublicKeyRing - Key ID " + signature.KeyId, "signatureKeyRing");
                        signature.InitVerify(publicKey);
                        signature.Update(rawData);
                        if (signature.KeyId != signatureList[i].KeyId)
                            throw new PgpObjectStructureException("OnePassSignature and Signature KeyId does not match");
                        if (!signature.Verify(signatureList[i]))
                            throw new PgpObjectStructureException("Invalid signature - Key ID " + signature.KeyId);
                    }
                }
            }

            return rawData;
        }

        /// <summary>
        /// Copies the stream to its end in 4096-byte chunks; a 10000-byte body arrives in reads
        /// such as 4096, 4096 and 1808 before Read returns 0.
        /// </summary>
        private static byte[] _ReadRawData(Stream dataStream)
        {
            byte[] buffer = new byte[4096];
            int n;
            MemoryStream rawData = new MemoryStream();
            while ((n = dataStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                rawData.Write(buffer, 0, n);
            }
            // MemoryStream.ToArray still returns the written bytes after Close, so closing first
            // loses nothing.
            rawData.Close();
            return rawData.ToArray();
        }

        /// <summary>
        /// Raised for packet-layout problems after decryption and for failed integrity or signature
        /// checks; wrong or incomplete key rings and problems in the encrypted-data list surface as
        /// ArgumentException instead.
        /// </summary>
        public class PgpObjectStructureException : Exception
        {
            public PgpObjectStructureException(string message)
                : base(message)
            {
            }

            public PgpObjectStructureException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }
    }
}
