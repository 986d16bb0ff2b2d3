/*
 * Wraps ASP.NET Core Data Protection with one protector whose purpose string is DataEncryption.
 */
using Cyverex.ServiceManager.Common.Contracts.Encryption;
using Microsoft.AspNetCore.DataProtection;

namespace Cyverex.ServiceManager.Common.Encryption
{
    public class DataEncryption : IDataEncryption
    {
        private readonly IDataProtector protector;

        public DataEncryption(IDataProtectionProvider provider)
        {
            // Unprotect only accepts payloads protected under this same purpose and key ring; any
            // other input throws.
            protector = provider.CreateProtector("DataEncryption");
        }

        public string Protect(string value) => protector.Protect(value);

        public string Unprotect(string value) => protector.Unprotect(value);

        public byte[] Protect(byte[] value) => protector.Protect(value);

        public byte[] Unprotect(byte[] value) => protector.Unprotect(value);
    }
}
