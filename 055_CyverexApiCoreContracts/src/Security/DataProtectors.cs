using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Owin.Security.DataProtection;
using Owin;

namespace Cyverex.Api.Core.Contracts.Security
{
    /// <summary>
    /// Data Protectors
    /// </summary>
    public sealed class DataProtectors
    {
        /// <summary>
        /// Access token protector
        /// </summary>
        /// <returns>data protector</returns>
        public static IDataProtector GetAccessTokenProtector()
        {
            // Purpose strings separate the three token kinds: data protected for one purpose
            // cannot be unprotected by another.
            var dpapi = CreateDpapi("Cyverex.Api", "Access_Token", "v1");
            var protector = new SessionDataProtector(dpapi);
            return protector;
        }

        /// <summary>
        /// Refresh token protector/
        /// </summary>
        /// <returns>protector</returns>
        public static IDataProtector GetRefreshTokenProtector()
        {
            // Same application name and version as the access token protector; only the purpose
            // differs.
            var dpapi = CreateDpapi("Cyverex.Api", "Refresh_Token", "v1");
            var protector = new SessionDataProtector(dpapi);
            return protector;
        }

        /// <summary>
        /// Win auth token protector
        /// </summary>
        /// <returns>protector</returns>
        public static IDataProtector GetWinAuthCodeProtector()
        {
            var dpapi = CreateDpapi("Cyverex.Api", "Win_Auth_Code", "v1");
            var protector = new SessionDataProtector(dpapi);
            return protector;
        }

        /// <summary>
        /// Where System.Security has no DpapiDataProtector (Mono), the application's own protectors (those Katana's
        /// middleware makes for what it protects by default) are ProtectedData protectors too; elsewhere Katana's
        /// DPAPI provider stays.
        /// </summary>
        public static void UseProtectedDataWhereNoDpapi(IAppBuilder app)
        {
            if (!HasDpapi())
            {
                app.SetDataProtectionProvider(new ProtectedDataProtectionProvider());
            }
        }

        private static bool HasDpapi()
        {
            return typeof(ProtectedData).Assembly.GetType("System.Security.Cryptography.DpapiDataProtector") != null;
        }

        /// <summary>
        /// The DPAPI protector for the purposes; where System.Security has no DpapiDataProtector (Mono), a
        /// ProtectedData protector that takes the purposes as entropy.
        /// </summary>
        private static DataProtector CreateDpapi(string applicationName, string primaryPurpose, params string[] specificPurpose)
        {
            if (!HasDpapi())
            {
                return new ProtectedDataProtector(applicationName, primaryPurpose, specificPurpose);
            }
            return NewDpapiDataProtector(applicationName, primaryPurpose, specificPurpose);
        }

        // Kept out of CreateDpapi so that the runtime resolves DpapiDataProtector only where it exists.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DataProtector NewDpapiDataProtector(string applicationName, string primaryPurpose, string[] specificPurpose)
        {
            return new DpapiDataProtector(applicationName, primaryPurpose, specificPurpose);
        }
    }

}
