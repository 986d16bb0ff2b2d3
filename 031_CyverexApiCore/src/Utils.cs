using System;
using System.IO;
using System.Text;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.Api.Core
{
    /// <summary>
    /// Helpers the providers and the authentication settings manager share.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// The caller as the creator or updater of an admin object: a Windows identity by its name and SID; any other
        /// caller by its name only.
        /// </summary>
        internal static actorInfo ConvertAuthInfoToInitiator(AuthenticationInfo authInfo)
        {
            if (authInfo == null)
            {
                return null;
            }

            return new actorInfo
            {
                Type = authInfo.AuthType == IdentityType.Windows ? actorType.windowsIdentity : actorType.undefined,
                DisplayName = authInfo.DisplayName,
                Tag = authInfo.ObjectSid
            };
        }

        /// <summary>
        /// An issuer address with the https scheme: a bare host gets it, an http address is moved to it.
        /// </summary>
        internal static string EnsureHttpsScheme(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return address;
            }

            address = address.Trim();
            if (address.StartsWith(Uri.UriSchemeHttps + Uri.SchemeDelimiter, StringComparison.OrdinalIgnoreCase))
            {
                return address;
            }

            if (address.StartsWith(Uri.UriSchemeHttp + Uri.SchemeDelimiter, StringComparison.OrdinalIgnoreCase))
            {
                address = address.Substring((Uri.UriSchemeHttp + Uri.SchemeDelimiter).Length);
            }

            return Uri.UriSchemeHttps + Uri.SchemeDelimiter + address;
        }

        /// <summary>
        /// The text as a readable UTF-8 stream positioned at its start.
        /// </summary>
        internal static Stream StringToStream(this string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }
    }
}
