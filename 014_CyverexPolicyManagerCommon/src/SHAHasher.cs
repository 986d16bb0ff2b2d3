using System;
using System.Security.Cryptography;
using System.Text;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Produces a SHA-256 hash of the trimmed, optionally lower-cased input as 64 lowercase hex
    /// characters.
    /// </summary>
    public class SHAHasher
    {
        private bool _isCaseInsensetive;

        public SHAHasher(bool isCaseInsensetive)
        {
            _isCaseInsensetive = isCaseInsensetive;
        }

        public string GetHash(string source)
        {
            // Null, empty or whitespace-only input returns an empty string rather than a hash.
            if (string.IsNullOrWhiteSpace(source))
            {
                return string.Empty;
            }

            string src = source.Trim();

            // ToLower uses the current culture, so the folded text, and therefore the hash, can
            // depend on the culture.
            if (_isCaseInsensetive)
            {
                src = src.ToLower();
            }

            string hash = string.Empty;

            // If hashing throws, the result stays an empty string.
            try
            {
                hash =  GetSHAHash(src);
            }
            catch (Exception)
            { }

            return hash;
        }

        public bool VerfiyHash(string storedHash, string source)
        {
            // A blank source or a blank stored hash never verifies.
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(storedHash))
            {
                return false;
            }

            string src = source.Trim();
            storedHash = storedHash.Trim();

            // Only the source is lower-cased. The stored hash is compared ignoring case, so
            // uppercase hex also matches.
            if (_isCaseInsensetive)
            {
                src = src.ToLower();
            }

            bool result = false;
            try
            {
                result =  VerifySHAHash(src, storedHash);
            }
            catch (Exception)
            { }

            return result;
        }


        private static string GetSHAHash(string input)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // Convert the input string to a byte array 
                byte[] data = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

                // Create a new Stringbuilder to collect the bytes and create a string.
                StringBuilder sBuilder = new StringBuilder();

                // Loop through each byte of the hashed data  
                // and format each one as a hexadecimal string. 
                for (int i = 0; i < data.Length; i++)
                {
                    sBuilder.Append(data[i].ToString("x2"));
                }

                // Return the hexadecimal string. 
                return sBuilder.ToString();
            }
        }

        private static bool VerifySHAHash(string input, string hash)
        {
            // Hash the input. 
            string hashOfInput = GetSHAHash(input);

            // Create a StringComparer an compare the hashes. 
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            if (0 == comparer.Compare(hashOfInput, hash))
            {
                return true;
            }

            return false;
        }
    }
}
