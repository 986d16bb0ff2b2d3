using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Api.OData.Admin.Contracts.Model.AuthServers;
using Cyverex.Graph.Common;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Proxies;

namespace Cyverex.Api.Core.Contracts
{
    /// <summary>
    /// The authentication server's settings, sign-in flows and account checks.
    /// </summary>
    public interface IAuthenticationSettingsManager
    {
        authServerDetails GetAuthServerDetails(AuthenticationInfo authInfo);
        IReadOnlyList<ssoProviderSettings> GetSsoProviderSettings(AuthenticationInfo authInfo, string providerName = null);
        authFlowSettings GetAuthFlowSettings(AuthenticationInfo authInfo, string clientId, string authMethodName);
        IReadOnlyList<keyValuePair> GetDiscoveryDocumentProperties(AuthenticationInfo authInfo);
        bool IsAuthMethodAllowed(AuthenticationInfo authInfo, string clientId, string method);
        accountValidationResult AuthenticateWithPassword(AuthenticationInfo authInfo, authenticateWithPasswordRequest request);
        accountValidationResult VerifyExternalAccount(AuthenticationInfo authInfo, verifyExternalAccountRequest request);
    }
}
