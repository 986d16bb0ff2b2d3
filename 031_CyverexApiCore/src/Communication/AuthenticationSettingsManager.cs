/*
 * Gathers authentication and single sign-on configuration for an authorization server by calling
 * local service clients and reshaping their answers into the API's contract types. Every client
 * targets the same host, port and endpoint type, which are fixed in the constructor, and a fresh
 * client is built for each call. Each remote call runs inside the client's Using callback, which
 * assigns its answer to a local that the method then returns. Ping and Okta settings are read only
 * after a separate status call reports their extension as enabled. The public methods do not
 * depend on each other, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Extensions;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Api.OData.Admin.Contracts.Model.AuthServers;
using Cyverex.Api.OAuth.Contracts;
using Cyverex.Graph.Common;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Proxies;

namespace Cyverex.Api.Core.Communication
{
    internal sealed class AuthenticationSettingsManager : IAuthenticationSettingsManager
    {

        /// <summary>
        /// These three fields are set once in the constructor and read by every client factory, so
        /// all service calls share one endpoint.
        /// </summary>
        private readonly string _serverName;
        private readonly int _tcpPort;
        private readonly EndpointType _connectionType;

        public AuthenticationSettingsManager()
        {
            _serverName = "localhost";
            // The port is not fixed here; it comes from CommunicationHelper.
            _tcpPort = CommunicationHelper.GetServiceTcpPort();
            _connectionType = EndpointType.NetTcp;
        }

        /// <summary>
        /// Each factory returns a new client, and no client is cached or shared between calls.
        /// </summary>
        private AuthenticationSettingsProviderClient GetAuthenticationSettingsProviderClient()
        {
            return new AuthenticationSettingsProviderClient(_connectionType, _serverName, _tcpPort,false);
        }
        
        private IdentityProviderClient GetIdentityProviderClient()
        {
            return new IdentityProviderClient(_connectionType, _serverName, _tcpPort, false);
        }
        
        private SettingsManagerClient GetSettingsManagerClient()
        {
            return new SettingsManagerClient(_connectionType, _serverName, _tcpPort, false);
        }
        
        private PingIntegrationProviderClient GetPingIntegrationProviderClient()
        {
            return new PingIntegrationProviderClient(_connectionType, _serverName, _tcpPort, false);
        }
        
        private OktaIntegrationProviderClient GetOktaIntegrationProviderClient()
        {
            return new OktaIntegrationProviderClient(_connectionType, _serverName, _tcpPort, false);
        }

        /// <summary>
        /// This uses the Using overload that takes no AuthenticationInfo. It returns null if the
        /// callback never assigns a value, and exceptions propagate unchanged.
        /// </summary>
        private TenantInfo GetTenantInfo()
        {
            TenantInfo currentSettings = null;
            try
            {
                GetSettingsManagerClient().Using(channel =>
                {
                    currentSettings = channel.GetTenantInfo();
                });
            }
            catch
            {
                throw;
            }

            return currentSettings;
        }

        private WebPortalSettings GetWebPortalSettings(bool includeLogoImage, bool includeBackgroundImage)
        {
            WebPortalSettings ret = null;
            try
            {
                GetSettingsManagerClient().Using(channel =>
                {
                    ret = channel.GetWebPortalSettings(includeLogoImage, includeBackgroundImage);
                });
            }
            catch
            {
                throw;
            }

            return ret;
        }

        /// <summary>
        /// The result maps each requested extension ID to an enabled flag. It may be null, or it
        /// may lack a requested key, so callers check both before reading a flag.
        /// </summary>
        private Dictionary<string, bool> GetExtStatuses(AuthenticationInfo authInfo, List<string> extIDs)
        {
            Dictionary<string, bool> result = null;
            try
            {
                GetSettingsManagerClient().Using(authInfo, channel =>
                {
                    result = channel.GetExtStatuses(extIDs);
                });
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Two service calls are made here. Ping settings are fetched only when the status map
        /// holds "PingExt" set to true; a missing key or false returns null without contacting the
        /// Ping provider.
        /// </summary>
        private PingSettings GetPingSettings(AuthenticationInfo authInfo)
        {
            PingSettings ret = null;
            try
            {
                var extStatuses = GetExtStatuses(authInfo, new List<string> { "PingExt" });
                if (extStatuses != null && extStatuses.ContainsKey("PingExt") && extStatuses["PingExt"])
                {
                    GetPingIntegrationProviderClient().Using(authInfo, channel =>
                    {
                        ret = channel.GetPingSettings();
                    });
                }
            }
            catch
            {
                throw;
            }

            return ret;
        }
        
        /// <summary>
        /// The gate matches GetPingSettings but uses the "OktaExt" key: any other status leaves the
        /// result null.
        /// </summary>
        private OktaSettings GetOktaSettings(AuthenticationInfo authInfo)
        {
            OktaSettings ret = null;
            try
            {
                var extStatuses = GetExtStatuses(authInfo, new List<string> { "OktaExt" });
                if (extStatuses != null && extStatuses.ContainsKey("OktaExt") && extStatuses["OktaExt"])
                {
                    GetOktaIntegrationProviderClient().Using(authInfo, channel =>
                    {
                        ret = channel.GetOktaSettings();
                    });
                }
            }
            catch
            {
                throw;
            }

            return ret;
        }

        public authServerDetails GetAuthServerDetails(AuthenticationInfo authInfo)
        {
            PublicApiSettings settings = null;
            
            // The settings call is authorized with the caller's authInfo, unlike GetTenantInfo.
            GetAuthenticationSettingsProviderClient().Using(authInfo, channel =>
            {
                settings = channel.GetPublicApiSettings();
            });

            // A null answer is replaced with a default PublicApiSettings, so the reads below never
            // dereference null. Null FrontUrls give an empty redirect list.
            settings = settings ?? new PublicApiSettings();
            // new Uri(string) throws UriFormatException for a relative or malformed entry, so one
            // bad front URL fails the whole call.
            var redirectUris = settings.FrontUrls?.Select(url => new Uri(url)).ToList() ?? new List<Uri>();

            // Issuer is null when the OpenIddictIssuer app setting is absent, because AppSettings
            // returns null for a missing key.
            var ret = new authServerDetails
            {
                EncryptionKey = settings.AuthEncryptionKey,
                Issuer = ConfigurationManager.AppSettings["OpenIddictIssuer"],
                RedirectUris = redirectUris.Select(url => url.AppendPath("admin").ToString()).ToArray(),
            };

            return ret;
        }

        /// <summary>
        /// With a null or empty providerName all three blocks run; otherwise only the matching
        /// block runs. Results keep the fixed order EntraId, PingFederate, Okta. An unconfigured
        /// provider is left out, not returned with empty fields. For example, a null name with only
        /// Okta configured gives a one-item list.
        /// </summary>
        public IReadOnlyList<ssoProviderSettings> GetSsoProviderSettings(AuthenticationInfo authInfo, string providerName = null)
        {
            var ret = new List<ssoProviderSettings>();
            
            if (string.IsNullOrEmpty(providerName) || KnownAuthServerSsoProviders.IsEntraIdProvider(providerName))
            {
                var adInfo = GetTenantInfo();
                // The EntraId entry needs both AzureAppId and TenantId. It has no client secret,
                // and its issuer is built from the tenant ID.
                if (adInfo != null && !string.IsNullOrEmpty(adInfo.AzureAppId) && !string.IsNullOrEmpty(adInfo.TenantId))
                {
                    ret.Add(new ssoProviderSettings
                    {
                        Name = KnownAuthServerSsoProviders.EntraId,
                        ClientId = adInfo.AzureAppId,
                        ClientSecret = null,
                        TenantId = adInfo.TenantId,
                        Issuer = $"https://login.microsoftonline.com/{adInfo.TenantId}/v2.0",
                        AccountIdentifierClaim = "sub",
                        ActiveDirectoryToSourceClaim = "userPrincipalName",
                        Microsoft365ToSourceClaim = "userPrincipalName",
                        Scopes = KnownAuthServerSsoProviders.DefaultScopes
                    });
                }
            }
            
            if (string.IsNullOrEmpty(providerName) || KnownAuthServerSsoProviders.IsPingFederateProvider(providerName))
            {
                var pingInfo = GetPingSettings(authInfo);
                // Both ClientId and ClientSecret must be non-empty. Null anchor claims fall back
                // to "sub" and "userPrincipalName".
                if (pingInfo != null && !string.IsNullOrEmpty(pingInfo.ClientId) && !string.IsNullOrEmpty(pingInfo.ClientSecret))
                {
                    ret.Add(new ssoProviderSettings
                    {
                        Name = KnownAuthServerSsoProviders.PingFederate,
                        ClientId = pingInfo.ClientId ?? string.Empty,
                        ClientSecret = pingInfo.ClientSecret ?? string.Empty,
                        Issuer = Utils.EnsureHttpsScheme(pingInfo.Domain),
                        AccountIdentifierClaim = pingInfo.Anchor ?? "sub",
                        ActiveDirectoryToSourceClaim = pingInfo.AdAnchor ?? "userPrincipalName",
                        Microsoft365ToSourceClaim = pingInfo.Ms365Anchor ?? "userPrincipalName",
                        Scopes = KnownAuthServerSsoProviders.DefaultScopes
                    });
                }
            }
            
            if (string.IsNullOrEmpty(providerName) || KnownAuthServerSsoProviders.IsOktaProvider(providerName))
            {
                // The Okta domain goes through GetNormalizedDomain before EnsureHttpsScheme adds
                // the scheme.
                var oktaInfo = GetOktaSettings(authInfo);
                if (oktaInfo != null && !string.IsNullOrEmpty(oktaInfo.ClientId) && !string.IsNullOrEmpty(oktaInfo.ClientSecret))
                {
                    ret.Add(new ssoProviderSettings
                    {
                        Name = KnownAuthServerSsoProviders.Okta,
                        ClientId = oktaInfo.ClientId ?? string.Empty,
                        ClientSecret = oktaInfo.ClientSecret ?? string.Empty,
                        Issuer = Utils.EnsureHttpsScheme(oktaInfo.GetNormalizedDomain()),
                        AccountIdentifierClaim = oktaInfo.Anchor ?? "sub",
                        ActiveDirectoryToSourceClaim = oktaInfo.AdAnchor ?? "userPrincipalName",
                        Microsoft365ToSourceClaim = oktaInfo.Ms365Anchor ?? "userPrincipalName",
                        Scopes = KnownAuthServerSsoProviders.DefaultScopes
                    });
                }
            }
            
            return ret;
        }

        public authFlowSettings GetAuthFlowSettings(
            AuthenticationInfo authInfo, 
            string clientId, 
            string authMethodName)
        {
            var ret = new authFlowSettings();
            
            // A lifetime is overwritten only when it is positive. Zero, a negative value, or a
            // null webJson (the lifted comparison is then false) keeps the authFlowSettings
            // default. For example, 30 minutes sets a 30-minute access token, while 0 keeps the
            // default.
            var webJson = GetWebPortalSettings(false, false);
            if (webJson?.AccessTokenLifetimeMinutes > 0)
            {
                ret.AccessTokenLifetime = TimeSpan.FromMinutes(webJson.AccessTokenLifetimeMinutes);
            };
            if (webJson?.RefreshTokenLifetimeHours > 0)
            {
                ret.RefreshTokenLifetime = TimeSpan.FromHours(webJson.RefreshTokenLifetimeHours);
            };

            // The three checks are independent ifs, so a name that matched more than one would end
            // with the value of the last block that ran.
            if (KnownAuthServerSsoProviders.IsEntraIdProvider(authMethodName))
            {
                var adInfo = GetTenantInfo();
                if (adInfo != null)
                {
                    ret.SsoAccountIdentifierClaim = "sub";
                }
            }

            if (KnownAuthServerSsoProviders.IsPingFederateProvider(authMethodName))
            {
                var pingInfo = GetPingSettings(authInfo);
                if (pingInfo != null)
                {
                    // Unlike GetSsoProviderSettings, a null Anchor is copied as-is here, with no
                    // "sub" fallback.
                    ret.SsoAccountIdentifierClaim = pingInfo.Anchor;
                }
            }

            if (KnownAuthServerSsoProviders.IsOktaProvider(authMethodName))
            {
                var oktaInfo = GetOktaSettings(authInfo);
                if (oktaInfo != null)
                {
                    ret.SsoAccountIdentifierClaim = oktaInfo.Anchor;
                }
            }
            
            return ret;
        }

        /// <summary>
        /// The list is empty when the settings are null or AdminServerFqdn is empty. Otherwise it
        /// holds a single graph_endpoint entry built from the lowercased FQDN, GraphPort and the
        /// "/v1.0" path.
        /// </summary>
        public IReadOnlyList<keyValuePair> GetDiscoveryDocumentProperties(AuthenticationInfo authInfo)
        {
            PublicApiSettings settings = null;
            
            GetAuthenticationSettingsProviderClient().Using(authInfo, channel =>
            {
                settings = channel.GetPublicApiSettings();
            });

            var ret = new List<keyValuePair>();
            
            if (settings != null && !string.IsNullOrEmpty(settings.AdminServerFqdn))
            {
                ret.Add(new keyValuePair
                {
                    Key = "graph_endpoint", 
                    Value = $"https://{settings.AdminServerFqdn.ToLowerInvariant()}:{settings.GraphPort}/v1.0"
                });
            }
            
            return ret;
        }

        /// <summary>
        /// The checks run cheapest first. An empty method is refused at once. A method that maps to
        /// an extension ID must have that extension enabled. The portal must list at least one
        /// allowed method. Finally, any method mapped from the provider name must appear in that
        /// list.
        /// </summary>
        public bool IsAuthMethodAllowed(AuthenticationInfo authInfo, string clientId, string method)
        {
            if (string.IsNullOrEmpty(method))
                return false;
            
            // check that ext is enabled
            var extId = KnownAuthServerSsoProviders.GetExtId(method);
            bool isExtIdPresent = false;
            // Methods with no extension ID skip the status call entirely and go straight to the
            // allowed-methods check.
            if (!string.IsNullOrEmpty(extId))
            {
                var extStatuses = GetExtStatuses(authInfo, new List<string> { extId });
                if (extStatuses != null && extStatuses.ContainsKey(extId) && extStatuses[extId])
                {
                    isExtIdPresent = true;
                }

                if (!isExtIdPresent)
                    return false;
            }
            
            var allowedMethods = GetWebPortalSettings(false, false)?.AllowedAuthMethods;

            // A null or empty allowed list refuses every method rather than allowing all.
            if (allowedMethods == null || allowedMethods.Count == 0)
                return false;
            
            return Extensions.KnownAuthServerSsoProvidersExtensions.MapProviderToAuthMethods(method)
                .Any(m => allowedMethods.Contains(m));
        }

        /// <summary>
        /// The request is read inside the callback, so a null request throws there. Claims from the
        /// result are copied key by key, and null claims stay null rather than becoming an empty
        /// list.
        /// </summary>
        public accountValidationResult AuthenticateWithPassword(AuthenticationInfo authInfo, authenticateWithPasswordRequest request)
        {
            accountValidationResult ret = null;
            GetIdentityProviderClient().Using(authInfo, channel =>
            {
                var info = new AuthenticateWithPasswordInfo()
                {
                    Username = request.Username,
                    Password = request.Password,
                };
                
                var result = channel.AuthenticateWithPassword(info);

                var validationResult = new accountValidationResult
                {
                    ErrorCode = result.ErrorCode,
                    ErrorMessage = result.ErrorMessage,
                    Claims = result.Claims?.Select(kvp => new keyValuePair
                    {
                        Key = kvp.Key,
                        Value = kvp.Value,
                    }).ToList(),
                };
                
                ret = validationResult;
            });
            
            return ret;
        }

        /// <summary>
        /// Incoming claims are converted to ClaimInfo before the call, and a null claim list is
        /// sent as null. The result is reshaped the same way as in AuthenticateWithPassword.
        /// </summary>
        public accountValidationResult VerifyExternalAccount(AuthenticationInfo authInfo, verifyExternalAccountRequest request)
        {
            accountValidationResult ret = null;
            GetIdentityProviderClient().Using(authInfo, channel =>
            {
                var info = new VerifyExternalAccountInfo
                {
                    AuthenticationScheme = request.AuthenticationScheme,
                    Claims = request.Claims?.Select(kvp => new ClaimInfo
                    {
                        Key = kvp.Key,
                        Value = kvp.Value,
                    }).ToList(),
                };
                
                var result = channel.VerifyExternalIdentity(info);

                var validationResult = new accountValidationResult
                {
                    ErrorCode = result.ErrorCode,
                    ErrorMessage = result.ErrorMessage,
                    Claims = result.Claims?.Select(kvp => new keyValuePair
                    {
                        Key = kvp.Key,
                        Value = kvp.Value,
                    }).ToList(),
                };
                
                ret = validationResult;
            });
            
            return ret;
        }
        
        
    }
}
