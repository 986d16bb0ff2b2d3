/*
 * Encrypts and decrypts strings with ProtectedMemory in SameLogon scope, so only processes in the
 * same logon session can reverse the result. ProtectData zero-pads the UTF-8 bytes to a multiple
 * of 16 and returns Base64. GetProtectedData decodes it, unprotects in place and strips the NUL
 * padding, returning empty on blank input or any failure.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Cyverex.SuspendTool.Extension.AD
{
    public class DataProtector
    {
        public static string GetProtectedData(string data)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(data))
                    return string.Empty;

                byte[] encryptedData = Convert.FromBase64String(data);
                ProtectedMemory.Unprotect(encryptedData, MemoryProtectionScope.SameLogon);
                return Encoding.UTF8.GetString(encryptedData).Replace("\0", string.Empty);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
            return string.Empty;
        }

        public static string ProtectData(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
                return string.Empty;

            byte[] encryptedData = Encoding.UTF8.GetBytes(source);
            // ProtectedMemory needs a length that is a multiple of 16 bytes. Example: 5 bytes give
            // remainder 5 and a 16-byte buffer.
            int remainder = encryptedData.Length % 0x10;
            if (remainder != 0)
            {
                var buffer = new byte[(encryptedData.Length + 0x10) - remainder];
                Buffer.BlockCopy(encryptedData, 0, buffer, 0, encryptedData.Length);
                encryptedData = buffer;
            }
            ProtectedMemory.Protect(encryptedData, MemoryProtectionScope.SameLogon);
            return Convert.ToBase64String(encryptedData);
        }
    }
}
