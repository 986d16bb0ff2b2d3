using System.Security.Cryptography;
using Microsoft.Owin.Security.DataProtection;

namespace Cyverex.Api.Core.Contracts.Security
{
    /// <summary>
    /// DPAPI through <see cref="ProtectedData"/> for the current user, with the hash of the application name and
    /// purposes as entropy: data protected for one purpose is refused for another. Used where the runtime has no
    /// DpapiDataProtector.
    /// </summary>
    internal sealed class ProtectedDataProtector : DataProtector
    {
        public ProtectedDataProtector(string applicationName, string primaryPurpose, string[] specificPurpose)
            : base(applicationName, primaryPurpose, specificPurpose)
        {
        }

        public override bool IsReprotectRequired(byte[] encryptedData)
        {
            return false;
        }

        protected override byte[] ProviderProtect(byte[] userData)
        {
            return ProtectedData.Protect(userData, GetHashedPurpose(), DataProtectionScope.CurrentUser);
        }

        protected override byte[] ProviderUnprotect(byte[] encryptedData)
        {
            return ProtectedData.Unprotect(encryptedData, GetHashedPurpose(), DataProtectionScope.CurrentUser);
        }
    }

    /// <summary>
    /// Katana's data protection provider in the form of its DPAPI one, over <see cref="ProtectedDataProtector"/>.
    /// </summary>
    internal sealed class ProtectedDataProtectionProvider : IDataProtectionProvider
    {
        public IDataProtector Create(params string[] purposes)
        {
            return new SessionDataProtector(new ProtectedDataProtector("Cyverex.Api", "Microsoft.Owin.Security.IDataProtector", purposes));
        }
    }
}
