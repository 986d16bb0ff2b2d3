/*
 * Wraps an ASP.NET Core data protector so callers can encrypt and decrypt strings or byte arrays
 * without touching the data protection API. The constructor creates the one protector that every
 * method forwards to.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts.Encryption;
using Microsoft.AspNetCore.DataProtection;

namespace Cyverex.Agent.ForestRecovery.Common.Encryption
{
    /// <summary>
    /// Default core encryption
    /// </summary>
    public class DataEncryption : IDataEncryption
    {
        private readonly IDataProtector protector;

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="provider"></param>
        public DataEncryption(IDataProtectionProvider provider)
        {
            // The purpose string isolates these payloads: data protected here can only be
            // unprotected by a protector created with the same purpose.
            protector = provider.CreateProtector("DataEncryption");
        }

        /// <inheritdoc/>
        public string Protect(string value)
        {
            return protector.Protect(value);
        }

        /// <inheritdoc/>
        public string Unprotect(string value)
        {
            return protector.Unprotect(value);
        }

        /// <inheritdoc/>
        public byte[] Protect(byte[] value)
        {
            return protector.Protect(value);
        }

        /// <inheritdoc/>
        public byte[] Unprotect(byte[] value)
        {
            return protector.Unprotect(value);
        }
    }
}
