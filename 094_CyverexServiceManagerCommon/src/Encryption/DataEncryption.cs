/*
 * Wraps ASP.NET Core Data Protection for string and byte payloads.
 */
using Microsoft.AspNetCore.DataProtection;
using Cyverex.ServiceManager.Common.Contracts.Encryption;

namespace Cyverex.ServiceManager.Common.Encryption
{
    public class DataEncryption : IDataEncryption
    {
        private readonly IDataProtector protector;

        public DataEncryption(IDataProtectionProvider provider)
        {
            // The purpose string isolates these payloads. Only a protector created with the same
            // purpose and key ring can unprotect them.
            protector = provider.CreateProtector("DataEncryption");
        }

        public string Protect(string value)
        {
            return protector.Protect(value);
        }

        public string Unprotect(string value)
        {
            // Throws if the payload was altered or produced under another purpose or key ring.
            return protector.Unprotect(value);
        }

        public byte[] Protect(byte[] value)
        {
            return protector.Protect(value);
        }

        public byte[] Unprotect(byte[] value)
        {
            return protector.Unprotect(value);
        }
    }
}
