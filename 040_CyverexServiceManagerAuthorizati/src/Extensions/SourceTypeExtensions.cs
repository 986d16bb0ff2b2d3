using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;

namespace Cyverex.ServiceManager.Authorization.Extensions
{
    internal static class SourceTypeExtensions
    {
        /// <summary>
        /// Unknown sources fall back to windowsOrActiveDirectory, so an unrecognised sign-in source is treated as
        /// an on-premises directory account.
        /// </summary>
        internal static sourceAuthority ToSourceType(this IdentitySource identitySource) => identitySource switch
        {
            IdentitySource.Azure => sourceAuthority.azureAD,
            IdentitySource.Windows => sourceAuthority.windowsOrActiveDirectory,
            IdentitySource.Agent => sourceAuthority.agent,
            _ => sourceAuthority.windowsOrActiveDirectory
        };

        /// <summary>
        /// The reverse mapping is not symmetric: unknown kinds map to Unknown rather than to a
        /// directory source.
        /// </summary>
        internal static IdentitySource ToIdentitySource(this sourceAuthority sourceType) => sourceType switch
        {
            sourceAuthority.windowsOrActiveDirectory => IdentitySource.Windows,
            sourceAuthority.agent => IdentitySource.Agent,
            sourceAuthority.azureAD => IdentitySource.Azure,
            _ => IdentitySource.Unknown
        };

        /// <summary>
        /// Lazy projection; each element is mapped when the sequence is enumerated.
        /// </summary>
        internal static IEnumerable<IdentitySource> ToIdentitySource(this IEnumerable<sourceAuthority> sourceTypes) => sourceTypes.Select(o => o.ToIdentitySource());
    }
}
