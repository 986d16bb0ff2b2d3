/*
 * Protects strings and bytes in three separate ways: in-memory protection bound to the current
 * logon session, DPAPI protection bound to the local machine, and AES with a key the caller
 * supplies. Each scheme has its own pair of methods, and output from one scheme cannot be read by
 * another. GetProtectedData, EncryptStringAes and DecryptStringAes catch any exception, write its
 * message to Trace and return an empty string, so a failure looks the same as blank input.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Cyverex.PolicyManager.Common.Misc
{
    public class DataProtector
    {
        public const string TokenShared = "{00000000-0000-0000-0000-000000000000}";
        /// <summary>
        /// Sixteen bytes taken from a GUID, used both as the DPAPI entropy and as the AES IV;
        /// changing them makes data already protected by these methods unreadable.
        /// </summary>
        static readonly byte[] Salt = Guid.Parse("00000000-0000-0000-0000-000000000000").ToByteArray();

        /// <summary>
        /// Reverses ProtectData: it Base64-decodes the text, unprotects the bytes in place and
        /// decodes them as UTF-8.
        /// </summary>
        public static string GetProtectedData(string data)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(data))
                    return string.Empty;

                var bytes = Convert.FromBase64String(data);

                // Decrypt the secret
                ProtectedMemory.Unprotect(bytes, MemoryProtectionScope.SameLogon);

                var s = Encoding.UTF8.GetString(bytes);
                // Removes every NUL character, which strips the zero padding that ProtectData
                // added but would also drop any NUL that was in the original text.
                return s.Replace("\0", string.Empty);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }

            return string.Empty;
        }

        public static string ProtectData(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
                return string.Empty;

            byte[] bytes = Encoding.UTF8.GetBytes(source);
            // ProtectedMemory needs a length that is a multiple of 16, so the UTF-8 bytes are
            // zero-padded: 3 bytes give l = 3 and a buffer of 3 + 16 - 3 = 16 bytes, while exactly
            // 32 bytes are left as they are.
            int l = bytes.Length % 16;
            if (l != 0)
            {
                var tmp = new byte[bytes.Length + 16 - l];
                Buffer.BlockCopy(bytes, 0, tmp, 0, bytes.Length);
                bytes = tmp;
            }

            // With SameLogon scope, only code running in the same logon session can unprotect the
            // result, so the Base64 string cannot be read back from another session.
            ProtectedMemory.Protect(bytes, MemoryProtectionScope.SameLogon);

            return Convert.ToBase64String(bytes);
        }

        public static byte[] ProtectLocalDataByte(byte[] source)
        {
            // LocalMachine scope lets any process on this machine unprotect the data if it passes
            // the same entropy; failures in either of these two methods are not caught and reach
            // the caller.
            return ProtectedData.Protect(source, Salt, DataProtectionScope.LocalMachine);
        }


        public static byte[] GetProtectedLocalDataByte(byte[] data)
        {
            return ProtectedData.Unprotect(data, Salt, DataProtectionScope.LocalMachine);
        }


        /// <summary>
        /// AesCryptoServiceProvider defaults to a 256-bit key, so this returns 32 random bytes that
        /// suit EncryptStringAes and DecryptStringAes.
        /// </summary>
        public static byte[] GenerateKey()
        {
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.GenerateKey();
                return aes.Key;
            }
        }

        static byte[] EncryptStringToBytesAes(string plainText, byte[] key)
        {
            // Decryption uses the same fixed IV, so only the key has to be shared between the two
            // sides.
            var IV = Salt;
            // Check arguments.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (key == null || key.Length == 0)
                throw new ArgumentNullException("key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");
            byte[] encrypted;
            // Create an AES object
            // with the specified key and IV.
            using (var aesAlg = new AesCryptoServiceProvider())
            {
                aesAlg.Key = key;
                aesAlg.IV = IV;

                // Create an encryptor to perform the stream transform.
                var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                using (var msEncrypt = new MemoryStream())
                {
                    // The writer and the crypto stream are disposed before ToArray, which flushes
                    // the final padded block; the writer's default encoding is UTF-8 without a
                    // byte order mark.
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (var swEncrypt = new StreamWriter(csEncrypt))
                    {
                        //Write all data to the stream.
                        swEncrypt.Write(plainText);
                    }

                    encrypted = msEncrypt.ToArray();
                }
            }

            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        /// <summary>
        /// Throws on empty input, on a key length that AES rejects, or on ciphertext whose padding
        /// does not check out; DecryptStringAes turns each of these into an empty string.
        /// </summary>
        static string DecryptStringFromBytesAes(byte[] cipherText, byte[] key)
        {
            var IV = Salt;
            // Check arguments.
            if (cipherText == null || cipherText.Length == 0)
                throw new ArgumentNullException("cipherText");
            if (key == null || key.Length == 0)
                throw new ArgumentNullException("key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");

            // Declare the string used to hold
            // the decrypted text.
            string plaintext = null;

            // Create an AES object
            // with the specified key and IV.
            using (var aesAlg = new AesCryptoServiceProvider())
            {
                aesAlg.Key = key;
                aesAlg.IV = IV;

                // Create a decryptor to perform the stream transform.
                var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for decryption.
                using (var msDecrypt = new MemoryStream(cipherText))
                {
                    // By default StreamReader decodes the decrypted bytes as UTF-8, which matches
                    // the StreamWriter in EncryptStringToBytesAes.
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    using (var srDecrypt = new StreamReader(csDecrypt))

                        // Read the decrypted bytes from the decrypting stream
                        // and place them in a string.
                        plaintext = srDecrypt.ReadToEnd();
                }
            }

            return plaintext;
        }

        public static string EncryptStringAes(string text, byte[] key)
        {
            try
            {
                // Whitespace-only text returns empty here, so the private method's own empty-text
                // check is never reached through this path.
                if (string.IsNullOrWhiteSpace(text))
                    return string.Empty;

                return Convert.ToBase64String(EncryptStringToBytesAes(text, key));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }

            return string.Empty;
        }

        public static string DecryptStringAes(string text, byte[] key)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text))
                    return string.Empty;

                // Invalid Base64 also lands in the catch below and yields an empty string.
                return DecryptStringFromBytesAes(Convert.FromBase64String(text), key);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }

            return string.Empty;
        }
    }
}
