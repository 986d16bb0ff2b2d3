using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cyverex.SuspendTool.Extension
{
    /// <summary>
    /// Keeps a password in the saved configuration unreadable at a glance: AES with a key derived from
    /// the given pass phrase; the random IV goes in front of the cipher text, all as Base64.
    /// </summary>
    public static class SimpleCrypt
    {
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("Cyverex.SuspendTool");

        public static string Encrypt(string plainText, string passPhrase)
        {
            using (var aes = CreateAes(passPhrase))
            {
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(bytes, 0, bytes.Length);
                    }

                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            var data = Convert.FromBase64String(cipherText);
            using (var aes = CreateAes(passPhrase))
            {
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var input = new MemoryStream(data, iv.Length, data.Length - iv.Length))
                using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static Aes CreateAes(string passPhrase)
        {
            var aes = Aes.Create();
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(passPhrase, Salt, 10000, HashAlgorithmName.SHA256, 32);
            return aes;
        }
    }
}
