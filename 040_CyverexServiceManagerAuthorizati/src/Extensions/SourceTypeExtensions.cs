using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;

namespace Cyverex.ServiceManager.Authorization.Extensions
{
    internal static class SourceTypeExtensions
    {
        /// <summary>
        /// Unknown sources fall back to DomainUser, so an unrecognised sign-in source is treated as
        /// an on-premises directory account.
        /// </summary>
        internal static sourceAuthority ToSourceType(this IdentitySource identitySource) => identitySource switch
        {
            IdentitySource.AzureActiveDirectory => sourceAuthority.TenantedUser,
            IdentitySource.ActiveDirectory => sourceAuthority.DomainUser,
            IdentitySource.Widows => sourceAuthority.System,
            _ => sourceAuthority.DomainUser
        };

        /// <summary>
        /// The reverse mapping is not symmetric: unknown kinds map to None rather than to a
        /// directory source.
        /// </summary>
        internal static IdentitySource ToIdentitySource(this sourceAuthority sourceType) => sourceType switch
        {
            sourceAuthority.DomainUser => IdentitySource.ActiveDirectory,
            sourceAuthority.System => IdentitySource.Widows,
            sourceAuthority.TenantedUser => IdentitySource.AzureActiveDirectory,
            _ => IdentitySource.None
        };

        /// <summary>
        /// Lazy projection; each element is mapped when the sequence is enumerated.
        /// </summary>
        internal static IEnumerable<IdentitySource> ToIdentitySource(this IEnumerable<sourceAuthority> sourceTypes) => sourceTypes.Select(o => o.ToIdentitySource());
    }
}
