using System.Linq;
using Microsoft.Identity.Client;

namespace Cyverex.PolicyManagerUI {
    internal static partial class M365Authenticator {
        // The US Government (GCC High) cloud's Microsoft Graph, whose scopes must name it.
        private const string GccHighGraphResource = "https://graph.microsoft.us/";

        /// <summary>
        /// Signs the administrator in interactively for configuring the service principal (the app
        /// registration and its certificate): the directory write scopes, in the commercial cloud or in
        /// the US Government (GCC High) cloud where the Microsoft 365 extension is set to it. Returns
        /// the access token, or null when the sign-in gives no result; failures surface as exceptions.
        /// </summary>
        internal static string SignInForServicePrincipalConfiguration(bool isGccHigh) {
            PublicClientApplicationOptions options = new PublicClientApplicationOptions {
                ClientId = AppId,
                TenantId = TenantId
            };
            string[] scopes = ScopeForCreation;

            if (isGccHigh) {
                options.AzureCloudInstance = AzureCloudInstance.AzureUsGovernment;
                scopes = ScopeForCreation.Select(scope => GccHighGraphResource + scope).ToArray();
            }

            IPublicClientApplication app = PublicClientApplicationBuilder.CreateWithApplicationOptions(options).Build();

            AuthenticationResult result = app.AcquireTokenInteractive(scopes).ExecuteAsync().GetAwaiter().GetResult();

            return result?.AccessToken;
        }

        /// <summary>
        /// Signs the account in with its user name and password, with no window (the way the service
        /// signs its Microsoft 365 account in), in the tenant of the user name's domain. Returns the
        /// access token; an account that must pass multi-factor authentication, or a wrong password,
        /// fails with Azure AD's error (MsalException).
        /// </summary>
        internal static string SigninWithPassword(string userName, string password) {
            string[] parts = userName.Split(new[] { '@' }, System.StringSplitOptions.RemoveEmptyEntries);

            IPublicClientApplication app = PublicClientApplicationBuilder
              .CreateWithApplicationOptions(new PublicClientApplicationOptions {
                  ClientId = AppId,
                  TenantId = parts.Length > 1 ? parts[1] : TenantId
              }).Build();

            AuthenticationResult result = app.AcquireTokenByUsernamePassword(ScopeForSignin, userName, password).ExecuteAsync().GetAwaiter().GetResult();

            return result?.AccessToken;
        }
    }
}
