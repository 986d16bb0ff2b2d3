using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cyverex.PolicyManager.Common
{
    public class R
    {
        public const string Mask = "********";

        public static string _e(string plainText, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
        {
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);
            // Convert our plaintext into a byte array.
            // Let us assume that plaintext contains UTF8-encoded characters.
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            using (PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations)) {
                byte[] keyBytes = password.GetBytes(keySize / 8);
                // Initialize Rijndael key object.
                using (RijndaelManaged symmetricKey = new RijndaelManaged()) {
                    symmetricKey.Mode = CipherMode.CBC;
                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes)) {
                        using (var memoryStream = new MemoryStream()) {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write)) {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                cryptoStream.FlushFinalBlock();
                                // Convert encrypted data into a base64-encoded string.
                                byte[] cipherTextBytes = memoryStream.ToArray();
                                memoryStream.Close();
                                cryptoStream.Close();
                                string cipherText = Convert.ToBase64String(cipherTextBytes);
                                // Return encrypted string.
                                return cipherText;
                            }
                        }
                    }
                }
            }
        }

        public static string _d(string cipherText, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
        {
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);
            // Convert our ciphertext into a byte array.
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            // Second: derive the key, using the passphrase and other secret values.
            using (PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations)) {
                byte[] keyBytes = password.GetBytes(keySize / 8);
                // Create uninitialized Rijndael encryption object.
                using (RijndaelManaged symmetricKey = new RijndaelManaged()) {
                    symmetricKey.Mode = CipherMode.CBC;
                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes)) {
                        using (var memoryStream = new MemoryStream(cipherTextBytes)) {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read)) {
                                // Since at this point we don't know the size of decrypted data, allocate a buffer that is large enough to hold the entire decrypted string.
                                // Start decrypting.
                                byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                                int decryptedByteCount = 0;
                                int bytesRead;
                                while ((bytesRead = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                                    decryptedByteCount += bytesRead;
                                memoryStream.Close();
                                cryptoStream.Close();
                                // Convert decrypted data into a string.
                                // Let us assume that the original plaintext string was UTF8-encoded.
                                string plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                                // Return decrypted string.   
                                return plainText;
                            }
                        }
                    }
                }
            }
        }
    }
}
