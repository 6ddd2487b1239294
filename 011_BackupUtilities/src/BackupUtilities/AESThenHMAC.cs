/*
 * Decrypts a base64 message sealed with a password. SimpleDecryptWithPassword derives two separate
 * 32-byte keys with PBKDF2 from the two salts stored after the payload, then hands them to
 * SimpleDecrypt. SimpleDecrypt checks the HMAC tag first and decrypts only when it matches, so a
 * changed message yields null and never partial plain text. Slice copies out the salts and the IV
 * by offset.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BackupUtilities
{
    /// <summary>
    /// AES-256-CBC then HMAC-SHA256 with keys derived from a password (PBKDF2, 10000 rounds).
    /// Message layout: [non-secret payload][crypt salt 8][auth salt 8][IV 16][cipher text][tag 32].
    /// </summary>
    public static class AESThenHMAC
    {
        private const int SaltBytes = 8;
        private const int KeyBytes = 32;
        private const int IvBytes = 16;
        private const int TagBytes = 32;
        private const int Iterations = 10000;

        /// <summary>
        /// Decrypts a base64 message; returns null when the tag does not match.
        /// </summary>
        public static string SimpleDecryptWithPassword(string encryptedMessage, string password, int nonSecretPayloadLength = 0)
        {
            byte[] message = Convert.FromBase64String(encryptedMessage);
            byte[] cryptKey;
            byte[] authKey;

            // The crypt salt starts right after the non-secret payload: with a payload length of 0
            // it is bytes 0..7, and the auth salt is bytes 8..15.
            using (Rfc2898DeriveBytes generator = new Rfc2898DeriveBytes(password, Slice(message, nonSecretPayloadLength, SaltBytes), Iterations))
            {
                cryptKey = generator.GetBytes(KeyBytes);
            }
            using (Rfc2898DeriveBytes generator = new Rfc2898DeriveBytes(password, Slice(message, nonSecretPayloadLength + SaltBytes, SaltBytes), Iterations))
            {
                authKey = generator.GetBytes(KeyBytes);
            }

            // This offset counts the payload and both salts, so with no payload the IV starts at
            // byte 16.
            byte[] plain = SimpleDecrypt(message, cryptKey, authKey, nonSecretPayloadLength + 2 * SaltBytes);
            return plain == null ? null : Encoding.UTF8.GetString(plain);
        }

        private static byte[] SimpleDecrypt(byte[] message, byte[] cryptKey, byte[] authKey, int payloadLength)
        {
            using (HMACSHA256 hmac = new HMACSHA256(authKey))
            {
                // The tag covers payload, salts, IV and cipher text, so a change to any of them
                // fails the check.
                byte[] calcTag = hmac.ComputeHash(message, 0, message.Length - TagBytes);

                // Every byte is compared, so the time taken does not tell where a mismatch is.
                int compare = 0;
                for (int i = 0; i < TagBytes; i++)
                {
                    compare |= calcTag[i] ^ message[message.Length - TagBytes + i];
                }
                if (compare != 0)
                {
                    return null;
                }
            }

            using (AesManaged aes = new AesManaged { KeySize = KeyBytes * 8, BlockSize = IvBytes * 8, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (ICryptoTransform decrypter = aes.CreateDecryptor(cryptKey, Slice(message, payloadLength, IvBytes)))
            using (MemoryStream plainText = new MemoryStream())
            {
                using (CryptoStream decryptStream = new CryptoStream(plainText, decrypter, CryptoStreamMode.Write))
                {
                    // A 96-byte message with a payloadLength of 16 leaves 96-16-16-32 = 32 bytes
                    // of cipher text. Closing the stream flushes the last block and strips the
                    // PKCS7 padding before ToArray.
                    decryptStream.Write(message, payloadLength + IvBytes, message.Length - payloadLength - IvBytes - TagBytes);
                }
                return plainText.ToArray();
            }
        }

        /// <summary>
        /// Array.Copy throws when start plus length runs past the end of source, as it does for a
        /// message shorter than its salts and IV.
        /// </summary>
        private static byte[] Slice(byte[] source, int start, int length)
        {
            byte[] part = new byte[length];
            Array.Copy(source, start, part, 0, length);
            return part;
        }
    }
}
