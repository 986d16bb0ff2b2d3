/*
 * Maps an SSO provider name to the auth methods that provider enables, using a static lookup table
 * keyed case-insensitively and exposed as a string extension method.
 */
using Cyverex.Api.OAuth.Contracts;
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Api.Core.Extensions
{
    internal static class KnownAuthServerSsoProvidersExtensions
    {
        // Allowed auth methods (policyManager.Common.AuthMethod) should be manage and handled separately, SSO provider plugins provide optional auth methods (custom authentication scheme).
        private static readonly IDictionary<string, AuthMethod[]> _providerAuthMethodMap = new Dictionary<string, AuthMethod[]>(StringComparer.OrdinalIgnoreCase)
        {
            { KnownAuthServerSsoProviders.Password, new[] { AuthMethod.PassThrough } },
            { KnownAuthServerSsoProviders.Windows, new[] { AuthMethod.AdForms, AuthMethod.CertAuthentication } },
            { KnownAuthServerSsoProviders.EntraId, new[] { AuthMethod.AppProxy } },
            { KnownAuthServerSsoProviders.Okta, new[] { AuthMethod.SamlResponse } },
            { KnownAuthServerSsoProviders.PingFederate, new[] { AuthMethod.PingResponse } }
        };

        /// <summary>
        /// Looks up the provider name in the map; a Windows name, in any letter case, yields
        /// AdForms then CertAuthentication.
        /// </summary>
        internal static IEnumerable<AuthMethod> MapProviderToAuthMethods(this string method)
        {
            // An unrecognized name gives an empty sequence instead of throwing, while a null name
            // makes Dictionary.TryGetValue throw ArgumentNullException.
            return _providerAuthMethodMap.TryGetValue(method, out var authMethods) ? authMethods : Enumerable.Empty<AuthMethod>();
        }
    }
}
