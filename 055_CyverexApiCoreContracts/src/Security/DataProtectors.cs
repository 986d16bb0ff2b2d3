/*
 * Builds the DPAPI-backed protectors for access tokens, refresh tokens and Windows auth codes,
 * each wrapped in SessionDataProtector to fit OWIN's IDataProtector. They share the application
 * name and differ in purpose, so data protected under one purpose cannot be unprotected with
 * another. A new protector is built on every call.
 */
using System.Security.Cryptography;
using Microsoft.Owin.Security.DataProtection;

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
            // Changing any purpose string, including "v1", makes tokens protected earlier
            // unreadable.
            var dpapi = new DpapiDataProtector("Cyverex.Api", "Access_Token", "v1");
            var protector = new SessionDataProtector(dpapi);
            return protector;
        }

        /// <summary>
        /// Refresh token protector/
        /// </summary>
        /// <returns>protector</returns>
        public static IDataProtector GetRefreshTokenProtector()
        {
            var dpapi = new DpapiDataProtector("Cyverex.Api", "Refresh_Token", "v1");
            var protector = new SessionDataProtector(dpapi);
            return protector;
        }

        /// <summary>
        /// Win auth token protector
        /// </summary>
        /// <returns>protector</returns>
        public static IDataProtector GetWinAuthCodeProtector()
        {
            var dpapi = new DpapiDataProtector("Cyverex.Api", "Win_Auth_Code", "v1");
            var protector = new SessionDataProtector(dpapi);
            return protector;
        }
    }

}
