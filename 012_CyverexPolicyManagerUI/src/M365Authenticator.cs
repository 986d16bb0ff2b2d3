/*
 * Gets Microsoft identity-platform access tokens through interactive MSAL browser sign-ins, and
 * turns a token into an Ms365Identity built from Microsoft Graph data. Each token method builds
 * its own public client application, adds an optional login hint, and blocks the calling thread
 * until the interactive flow returns. The identity path runs AuthUserWithAccessTokenAsync, then
 * GetMs365IdentityAsync, which gathers the signed-in user's profile claims first and then group
 * membership claims from the same Graph client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Cyverex.PolicyManager.Common.Graph;
using Cyverex.PolicyManager.Common.Security;
using Microsoft.Graph;
using Microsoft.Identity.Client;

namespace Cyverex.PolicyManagerUI {
    internal static partial class M365Authenticator {
        /// <summary>
        /// Client ID used by GetAccessToken and GetAccessTokenForAccountCreation; Signin and
        /// GrantConsent take their client ID as a parameter instead.
        /// </summary>
        private const string AppId = "<client-id>";
        /// <summary>
        /// The "common" authority accepts work, school and personal Microsoft accounts instead of
        /// binding to a single tenant.
        /// </summary>
        private const string TenantId = "common";
        /// <summary>
        /// Requesting only openid performs a sign-in without asking for any Graph permissions.
        /// </summary>
        private static readonly string[] ScopeForSignin = new string[] { "openid" };

        /// <summary>
        /// Delegated Graph permissions requested together when creating applications, users and
        /// directory role assignments.
        /// </summary>
        private static readonly string[] ScopeForCreation = new string[] {
            "Application.ReadWrite.All",
            "User.ReadWrite.All",
            "RoleManagement.ReadWrite.Directory",
            "Organization.Read.All",
        };

        /// <summary>
        /// The ".default" scope asks for every permission configured on the app registration at
        /// once, rather than naming them here.
        /// </summary>
        private static readonly string[] ScopeForConsent = new string[] {
            // Allow us to grant consent for application permissions.
            "https://graph.microsoft.com/.default"
        };

        /// <summary>
        /// Always shows the interactive prompt, even when the cache already holds an account. MSAL
        /// exceptions, such as a cancelled sign-in, propagate to the caller; a null result yields
        /// null.
        /// </summary>
        internal static string GetAccessToken() {
            IPublicClientApplication app = PublicClientApplicationBuilder
              .CreateWithApplicationOptions(new PublicClientApplicationOptions {
                  ClientId = AppId,
                  TenantId = TenantId
              }).Build();

            IAccount account = app.GetAccountsAsync().GetAwaiter().GetResult().FirstOrDefault();

            AuthenticationResult result = app.AcquireTokenInteractive(ScopeForSignin).ExecuteAsync().GetAwaiter().GetResult();

            return result?.AccessToken;
        }

        /// <summary>
        /// Same flow as GetAccessToken, but aimed at the given tenant and asking for the write
        /// scopes in ScopeForCreation.
        /// </summary>
        internal static string GetAccessTokenForAccountCreation(string tenantId, string userName) {
            PublicClientApplicationBuilder builder = PublicClientApplicationBuilder
              .CreateWithApplicationOptions(new PublicClientApplicationOptions {
                  ClientId = AppId,
                  TenantId = tenantId
              });

            // A null, empty or whitespace userName sends no login_hint, so the user picks the
            // account.
            if (!string.IsNullOrWhiteSpace(userName)) {
                builder = builder.WithExtraQueryParameters(new Dictionary<string, string> { { "login_hint", userName } });
            }

            IPublicClientApplication app = builder.Build();

            IAccount account = app.GetAccountsAsync().GetAwaiter().GetResult().FirstOrDefault();

            AuthenticationResult result = app.AcquireTokenInteractive(ScopeForCreation).ExecuteAsync().GetAwaiter().GetResult();

            return result?.AccessToken;
        }

        /// <summary>
        /// Prompt.ForceLogin makes the user enter credentials again even if a browser session
        /// already exists.
        /// </summary>
        internal static string Signin(string tenantId, string userName, string appId) {
            PublicClientApplicationBuilder builder = PublicClientApplicationBuilder
              .CreateWithApplicationOptions(new PublicClientApplicationOptions {
                  ClientId = appId,
                  TenantId = tenantId
              });

            if (!string.IsNullOrWhiteSpace(userName)) {
                builder = builder.WithExtraQueryParameters(new Dictionary<string, string> { { "login_hint", userName } });
            }

            IPublicClientApplication app = builder.Build();

            IAccount account = app.GetAccountsAsync().GetAwaiter().GetResult().FirstOrDefault();

            AuthenticationResult result = app.AcquireTokenInteractive(ScopeForSignin)
                .WithPrompt(Prompt.ForceLogin)
                .ExecuteAsync().GetAwaiter().GetResult();

            return result?.AccessToken;
        }

        /// <summary>
        /// Prompt.Consent shows the consent screen even when consent was granted before, so the
        /// permissions can be granted again.
        /// </summary>
        internal static string GrantConsent(string tenantId, string userName, string appId) {
            PublicClientApplicationBuilder builder = PublicClientApplicationBuilder
              .CreateWithApplicationOptions(new PublicClientApplicationOptions {
                  ClientId = appId,
                  TenantId = tenantId
              });

            if (!string.IsNullOrWhiteSpace(userName)) {
                builder = builder.WithExtraQueryParameters(new Dictionary<string, string> { { "login_hint", userName } });
            }

            IPublicClientApplication app = builder.Build();

            IAccount account = app.GetAccountsAsync().GetAwaiter().GetResult().FirstOrDefault();

            AuthenticationResult result = app.AcquireTokenInteractive(ScopeForConsent)
                .WithPrompt(Prompt.Consent)
                .ExecuteAsync().GetAwaiter().GetResult();

            return result?.AccessToken;
        }

        /// <summary>
        /// The provider attaches the same bearer token to every Graph request. It returns an
        /// already-completed task because setting the header needs no asynchronous work.
        /// </summary>
        private static Task<Ms365Identity> AuthUserWithAccessTokenAsync(string accessToken) {
            DelegateAuthenticationProvider authenticationProvider = new DelegateAuthenticationProvider((requestMessage) => {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                tcs.SetResult(true);
                return tcs.Task;
            });

            return GetMs365IdentityAsync(authenticationProvider);
        }

        /// <summary>
        /// Uses the beta Graph endpoint. Profile claims are added before membership claims, so that
        /// is the order in which they appear in the identity.
        /// </summary>
        private static async Task<Ms365Identity> GetMs365IdentityAsync(DelegateAuthenticationProvider authProvider) {
            GraphServiceClient graphClient = new GraphServiceClient("https://graph.microsoft.com/beta", authProvider);

            List<Claim> claims = new List<Claim>();

            claims.AddRange(await GetMeClaimsAsync(graphClient));
            claims.AddRange(await GetMembershipClaimsAsync(graphClient, new string[] { "#microsoft.graph.group" }));

            return new Ms365Identity(claims);
        }

        /// <summary>
        /// Only attributes that have values become claims, except adSync, which is always present.
        /// </summary>
        private static async Task<IEnumerable<Claim>> GetMeClaimsAsync(GraphServiceClient graphClient) {
            User user = await graphClient.Me.Request().GetAsync();

            List<Claim> result = new List<Claim>();

            if (user.UserPrincipalName != null) {
                result.Add(CreateMs365StringClaim("urn:ms365:userPrincipalName", user.UserPrincipalName));
            }

            if (user.UserPrincipalName != null) {
                result.Add(CreateMs365StringClaim("urn:ms365:id", user.Id));
            }

            if (user.DisplayName != null) {
                result.Add(CreateMs365StringClaim("urn:ms365:displayName", user.DisplayName));
            }

            // The on-premises distinguished name and UPN are read from AdditionalData, the raw
            // extra properties in the response, rather than from typed properties.
            String adDN = GetStringAttribute(user.AdditionalData, "onPremisesDistinguishedName");
            if (adDN != null) {
                result.Add(CreateMs365StringClaim("urn:ms365:adDN", adDN));
            }

            String adUpn = GetStringAttribute(user.AdditionalData, "onPremisesUserPrincipalName");
            if (adUpn != null) {
                result.Add(CreateMs365StringClaim("urn:ms365:adUpn", adUpn));
            }

            // Comparing with true maps a null flag to false, so the claim value is always "True"
            // or "False".
            result.Add(CreateMs365StringClaim("urn:ms365:adSync", (user.OnPremisesSyncEnabled == true).ToString()));

            if (user.OnPremisesImmutableId != null) {
                result.Add(CreateMs365StringClaim("urn:ms365:adId", user.OnPremisesImmutableId));
            }

            if (user.OnPremisesSecurityIdentifier != null) {
                result.Add(CreateMs365StringClaim("urn:ms365:adSid", user.OnPremisesSecurityIdentifier));
            }

            return result;
        }

        /// <summary>
        /// Pages through /me/transitiveMemberOf, which also lists groups the user belongs to only
        /// through nested groups. A null allowedTypes keeps every type, and type names are compared
        /// case-insensitively. Ids that are not GUIDs are skipped.
        /// </summary>
        private static async Task<IEnumerable<Claim>> GetMembershipClaimsAsync(IBaseClient client, IEnumerable<string> allowedTypes) {
            List<Claim> result = new List<Claim>();

            GraphSearchResponse<GraphEntity> response = null;

            do {
                // On the first pass response is null, so the request URL is built from the base
                // URL; later passes use the full next-page link returned by Graph.
                EntityRequest request = new EntityRequest(response?.ODataNextLink ?? $"{client.BaseUrl}/me/transitiveMemberOf", client, Enumerable.Empty<Option>());

                response = await request.SendAsync<GraphSearchResponse<GraphEntity>>(null, CancellationToken.None);

                // A null response or page adds nothing, and the loop condition then also ends
                // paging, because a null response has no next link.
                if (response?.Values != null) {
                    foreach (GraphEntity value in response.Values) {
                        if (allowedTypes == null || allowedTypes.Any(type => StringComparer.OrdinalIgnoreCase.Equals(value?.ODataType, type))) {
                            if (value?.Id != null && System.Guid.TryParse(value.Id, out System.Guid guid)) {
                                // Guid.ToString normalises the id to lowercase hyphenated form, so
                                // "ABC…" and "abc…" yield the same claim value.
                                result.Add(CreateMs365StringClaim("urn:ms365:memberOf", guid.ToString()));
                            }
                        }
                    }
                }
            } while (response?.ODataNextLink != null);

            return result;
        }

        /// <summary>
        /// Returns null when the key is missing or its value is null; any other value is converted
        /// with ToString.
        /// </summary>
        private static string GetStringAttribute(IDictionary<string, object> additionalData, string name) {
            if (!additionalData.TryGetValue(name, out object value)) {
                return null;
            }

            if (value == null) {
                return null;
            }

            return value.ToString();
        }

        /// <summary>
        /// Every claim is a string-typed claim with "MS365" as its issuer.
        /// </summary>
        private static Claim CreateMs365StringClaim(string name, string value) {
            return new Claim(name, value, ClaimValueTypes.String, "MS365");
        }
    }
}
