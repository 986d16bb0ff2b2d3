/*
 * Checks and grants the delegated OAuth2 permission grants held by the management application's
 * service principal in Microsoft Graph. The check path and the grant paths run the same steps.
 * They find the management principal by its app id, group the wanted permissions by resource app
 * id, and resolve each resource's service principal and published scopes. They then read every
 * grant whose clientId is the management principal and compare the two to get the scopes still
 * missing per resource. The check turns that gap into a consent state, while the grants patch an
 * existing matching grant or post a new one and report each outcome to the message log. Permission
 * details used in those reports are cached per resource principal and scope name for the lifetime
 * of the instance.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using EnsureThat;
using log4net;
using Microsoft.Extensions.Options;
using Polly;
using System.Collections.Concurrent;

namespace Cyverex.ServiceManager.Office365
{
    /// <summary>
    /// Apart from the permission details cache, all fields are set in the constructor and only read
    /// afterwards.
    /// </summary>
    internal sealed class ConsentService : IConsentService
    {
        #region Constructor and variables

        /// <summary>
        /// Result of resolving one resource app. Found tells whether its service principal exists
        /// in the tenant, and Id is that principal's object id. ScopePermissions holds the wanted
        /// names that will be checked, and MissingPermissions holds the wanted names the resource
        /// does not publish as enabled scopes. When the resource is not found, ScopePermissions
        /// holds every wanted name and MissingPermissions stays null.
        /// </summary>
        internal class LookupResult
        {
            public bool Found { get; set; }
            public string? Id { get; set; }
            public List<string?>? ScopePermissions { get; set; }
            public List<string?>? MissingPermissions { get; set; }
        }

        /// <summary>
        /// Collects which grant writes succeeded and which failed, with each scope name becoming
        /// its own appPermission tagged with the resource app id.
        /// </summary>
        internal class GrantResult
        {
            internal List<appPermission> Succeeded { get; set; } = new List<appPermission>();
            internal List<appPermission> Failed { get; set; } = new List<appPermission>();

            internal void AddFailed(string? appId, IEnumerable<string?>? scopes)
            {
                Failed.AddRange(GetAppPermissions(appId, scopes));
            }

            internal void AddSucceeded(string? appId, IEnumerable<string?>? scopes)
            {
                Succeeded.AddRange(GetAppPermissions(appId, scopes));
            }

            /// <summary>
            /// Expands one resource's scope names into appPermission entries, for example appId "A"
            /// with ["x","y"] gives (A,x) and (A,y). A null or empty scope list yields nothing, so
            /// callers may pass it unchecked.
            /// </summary>
            private IEnumerable<appPermission> GetAppPermissions(string? appId, IEnumerable<string?>? scopes)
            {
                if (scopes?.Any() != true)
                {
                    return [];
                }

                var perms = scopes.Select(c => new appPermission { appId = appId, name = c }).ToArray();

                return perms;
            }
        }

        /// <summary>
        /// Consent type values of a Graph oauth2PermissionGrant: AllPrincipals covers every user in
        /// the tenant, and Principal covers the single user named by PrincipalId.
        /// </summary>
        private const string AllPrincipalsConsentType = "AllPrincipals";
        private const string PrincipalConsentType = "Principal";
        private readonly ILog logger;
        private readonly IAzureAuthChecker authService;
        private readonly ITenantService tenantService;
        private readonly IGraphClientFactory graphClientFactory;
        private readonly IMessageLogger messageLogger;
        /// <summary>
        /// Sign-in scopes, granted as AllPrincipals consent by the sign-in grant methods.
        /// </summary>
        private readonly appPermission[] signinPermissions;
        /// <summary>
        /// Full required set, used by GetMissingPermissionsAsync and the missing-permission grants,
        /// and returned by GetAdminPermissionsAsync.
        /// </summary>
        private readonly appPermission[] defaultPermissions;
        /// <summary>
        /// Set checked instead of the others whenever the authenticated user is read-only.
        /// </summary>
        private readonly appPermission[] readonlyPermissions;
        /// <summary>
        /// Single fixed permission, used by the token-based consent check and returned by
        /// GetMinimumPermissionsAsync.
        /// </summary>
        private readonly appPermission[] minimumGrantPermissions;
        private readonly ManagementApplication? application;
        /// <summary>
        /// Keyed by resource principal id, "_" and scope name, filled by GetPermissionDetailsAsync
        /// and never evicted. It is concurrent so that parallel calls can share it.
        /// </summary>
        private readonly ConcurrentDictionary<string, appPermissionDetails?> permissionDetails = new();

        public ConsentService(ILog logger,
                              IAzureAuthChecker authService,
                              ITenantService tenantService,
                              IMessageLogger messageLogger,
                              IGraphClientFactory graphClientFactory,
                              IOptions<ManagementApplication> appOptions)
        {
            // Only these three arguments are checked; the auth, tenant and message logger services
            // are stored as given.
            EnsureArg.IsNotNull(logger, nameof(logger));
            EnsureArg.IsNotNull(graphClientFactory, nameof(graphClientFactory));
            EnsureArg.IsNotNull(appOptions, nameof(appOptions));

            this.logger = logger;
            this.authService = authService;
            this.graphClientFactory = graphClientFactory;
            this.messageLogger = messageLogger;
            this.tenantService = tenantService;

            application = appOptions.Value;
            // The configured dictionaries map resource app id to scope names and are flattened
            // once here; a missing section gives an empty array.
            defaultPermissions = ConvertPermissions(application?.RequiredScopePermissions);
            readonlyPermissions = ConvertPermissions(application?.ReadonlyScopePermissions);

            // SigninPermissions is read through application!, so the options value must be
            // non-null for construction to finish.
            signinPermissions = ConvertPermissions(application!.SigninPermissions);
            minimumGrantPermissions =
                [
                    new appPermission { appId = "00000003-0000-0000-c000-000000000000", name = "Directory.ReadWrite.All" }
                ];
        }

        #endregion

        #region Public interface

        /// <summary>
        /// Reports the consent state for the user behind the token, checking only the minimum
        /// permission set, or the read-only set for read-only users. RequiredPermissions and
        /// MissingPermissions start out equal, so if the private check stops early the whole
        /// required set still reads as missing.
        /// </summary>
        public async Task<ConsentCheckResult> CheckConsentAsync(AuthToken authToken)
        {
            var result = new ConsentCheckResult { State = consentState.notChecked };

            logger.Info($"Consent check. Tenant: {authToken.TenantId()} Account: {authToken.Upn()}");

            try
            {
                // Getting the user ID and consent state.
                var authUser = await authService.GetAuthenticatedUserAsync(authToken);

                // Read-only users are measured against the read-only set, since
                // GrantPermissionsAsync refuses to grant anything under such an account.
                if (authUser.IsReadonly())
                {
                    result.Readonly = true;
                    result.MissingPermissions = result.RequiredPermissions = readonlyPermissions;
                }
                else
                {
                    result.MissingPermissions = result.RequiredPermissions = minimumGrantPermissions;
                }

                var client = graphClientFactory.GetMsGraphClient(authToken);

                // The private overload catches its own errors, so the invalidCredentials branch
                // below is reached when the user lookup or client creation throws.
                result = await CheckConsentAsync(client, authUser, result);
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to retrieve user ID.", ex);

                result.State = consentState.invalidCredentials;
                return result;
            }

            return result;
        }

        /// <summary>
        /// Lists the permissions still missing for a tenant, working through the application's own
        /// client for that tenant instead of a user token.
        /// </summary>
        public async Task<appPermission[]> GetMissingPermissionsAsync(string tenantId)
        {
            logger.Info($"Getting missing permissions check. Tenant: {tenantId}");

            var result = new ConsentCheckResult { State = consentState.notChecked };

            try
            {
                // The user this client authenticates as decides the read-only branch below.
                var client = await graphClientFactory.GetClientAsync(tenantId);

                // Getting the user ID and consent state.
                var authUser = await authService.GetAuthenticatedUserAsync(client);

                if (authUser.IsReadonly())
                {
                    result.Readonly = true;
                    result.MissingPermissions = result.RequiredPermissions = readonlyPermissions;
                }
                else
                {
                    // Non-read-only users are checked against the full default set here, unlike
                    // the token-based check, which uses only the minimum set.
                    result.MissingPermissions = result.RequiredPermissions = defaultPermissions;
                }

                // The private check updates result in place, so its return value is not needed.
                await CheckConsentAsync(client, authUser, result);
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to retrieve missing permissions.", ex);

                result.MissingPermissions ??= defaultPermissions;
            }

            // If the check threw before finishing, this still returns the full required set stored
            // earlier. When the client or authenticated user could not be obtained, the full
            // default set is returned.
            return result?.MissingPermissions ?? Array.Empty<appPermission>();
        }

        /// <summary>
        /// Returns the field's array itself, not a copy, so callers share it with the consent
        /// checks.
        /// </summary>
        public Task<appPermission[]> GetMinimumPermissionsAsync()
        {
            return Task.FromResult(minimumGrantPermissions);
        }

        /// <summary>
        /// The array is shared in the same way as the minimum set above.
        /// </summary>
        public Task<appPermission[]> GetAdminPermissionsAsync()
        {
            return Task.FromResult(defaultPermissions);
        }

        /// <summary>
        /// Resolves display details for scope names of a resource principal through the tenant's
        /// application client, reading and filling the shared cache.
        /// </summary>
        public async Task<IEnumerable<appPermissionDetails>> GetPermissionDetailsAsync(string tenantId, string apiPrincipalId, IEnumerable<string> names)
        {
            var client = await graphClientFactory.GetClientAsync(tenantId);

            return await GetPermissionDetailsAsync(client, apiPrincipalId, names);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Fills the consent result by comparing result.RequiredPermissions with the grants the
        /// management principal holds, where both the given user's Principal grants and
        /// AllPrincipals grants count. Errors are logged and swallowed, and the result is returned
        /// in whatever state it had reached.
        /// </summary>
        private async Task<ConsentCheckResult> CheckConsentAsync(IGraphClient client, AuthenticatedAzureUser authUser, ConsentCheckResult result)
        {
            try
            {
                // Set before any lookup, so an early return or a caught exception leaves
                // notGranted instead of notChecked.
                result.State = consentState.notGranted;

                // Getting mgmt application principal (MS Graph id, not client id).
                var mgmtAppPrincipal = await GetGuardianPrincipalAsync(client, false);

                if (string.IsNullOrEmpty(mgmtAppPrincipal?.Id))
                {
                    logger.Warn($"Principal was not found for the app {application!.AppId}");
                    // The state is left at notGranted, which tells callers the check did not
                    // complete.
                    return result;
                }

                // Lookup required permissions.
                var requiredPermissionsByApp = await LookupApplicationPermissionsAsync(client, result.RequiredPermissions);

                // Reads every grant issued to the management principal, across all resources and
                // consent types; ValidatePermissions then filters them per resource.
                var mgmtAppPermissions = await GetAllGrantsAsync(client, mgmtAppPrincipal.Id);

                // Passing the user's id lets that user's own Principal grants count alongside
                // AllPrincipals grants.
                var notGranted = ValidatePermissions(authUser?.Id, requiredPermissionsByApp, mgmtAppPermissions);

                // Flattens the resource-to-scopes map back into appPermission entries. Only names
                // from LookupResult.ScopePermissions can appear, so scopes that a found resource
                // does not publish as enabled never count as missing.
                result.MissingPermissions = notGranted.SelectMany(item => item.Value.Select(value => new appPermission { appId = item.Key, name = value })).ToArray();

                // The map holds only resources with scopes still missing, so an empty map means
                // every checked scope is present.
                if (!notGranted.Any(c => c.Key != null))
                {
                    result.State = consentState.granted;
                }
                else if (result.MissingPermissions.Length < result.RequiredPermissions.Length)
                {
                    // For example, 3 required and 1 missing gives partiallyGranted, while 3 of 3
                    // missing keeps notGranted.
                    result.State = consentState.partiallyGranted;
                }

                logger.Info($"Consent state: {result.State} Missing: {string.Join(", ", result.MissingPermissions.Select(item => item.name))} Required: {string.Join(", ", result.RequiredPermissions.Select(item => item.name))}");
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to check the consent:", ex);
            }

            return result;
        }

        /// <summary>
        /// Grants the default set through the tenant's application client as Principal consent for
        /// the user that client authenticates as, and does not wait for the management principal.
        /// Returns the granted scopes, or an empty array on any failure.
        /// </summary>
        public async Task<appPermission[]> GrantMissingPermissionsAsync(string tenantId)
        {
            try
            {
                logger.Info($"Granting application permissions consent. Tenant: {tenantId}");

                var client = await graphClientFactory.GetClientAsync(tenantId);

                return await GrantMissingPermissionsAsync(client, false);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Granting application consent failed. {0}", ex);
            }

            return [];
        }

        /// <summary>
        /// Same grant, but through a client built from the user's token, and the management
        /// principal lookup is retried (see GetGuardianPrincipalAsync).
        /// </summary>
        public async Task<appPermission[]> GrantMissingPermissionsAsync(AuthToken authToken)
        {
            try
            {
                logger.Info($"Granting application permissions consent. Tenant: {authToken.TenantId()}");

                var client = graphClientFactory.GetMsGraphClient(authToken);

                return await GrantMissingPermissionsAsync(client, true);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Granting application consent failed. {0}", ex);
            }

            return [];
        }

        /// <summary>
        /// Grants the sign-in scopes as AllPrincipals consent through the tenant's application
        /// client, and does nothing when no sign-in scopes are configured.
        /// </summary>
        public async Task<appPermission[]> GrantSigninPermissionsAsync(string tenantId)
        {
            try
            {
                if (signinPermissions?.Any() == true)
                {
                    logger.Info($"Granting signin consent. Tenant: {tenantId}");

                    var client = await graphClientFactory.GetClientAsync(tenantId);

                    var authUser = await authService.GetAuthenticatedUserAsync(client);

                    return await GrantPermissionsAsync(client, signinPermissions, true, false);
                }
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Granting signin consent failed. {0}", ex);
            }

            return [];
        }

        /// <summary>
        /// Token-based variant of the sign-in grant, with the same AllPrincipals consent and no
        /// principal retry.
        /// </summary>
        public async Task<appPermission[]> GrantSigninPermissionsAsync(AuthToken authToken)
        {
            try
            {
                if (signinPermissions?.Any() == true)
                {
                    logger.Info($"Granting sign-in permissions consent. Tenant: {authToken.TenantId()}");

                    var client = graphClientFactory.GetMsGraphClient(authToken);

                    return await GrantPermissionsAsync(client, signinPermissions, true, false);
                }
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Granting signin consent failed. {0}", ex);
            }

            return [];
        }

        /// <summary>
        /// Shared body of both missing-permission grants. It always targets the whole default set
        /// with a single user's Principal consent, and scopes already granted are dropped later by
        /// ValidatePermissions.
        /// </summary>
        private async Task<appPermission[]> GrantMissingPermissionsAsync(IGraphClient client, bool waitForPrincipal)
        {
            try
            {
                logger.Info($"Granting application permissions consent.");

                var permissions = defaultPermissions ?? [];

                return await GrantPermissionsAsync(client, permissions, false, waitForPrincipal);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Granting application consent failed. {0}", ex);
            }

            return [];
        }

        /// <summary>
        /// Grants whichever of the given permissions the management principal lacks. allUsers true
        /// leaves the principal id null, so AllPrincipals consent is checked and written; false
        /// uses the authenticated user's id and Principal consent. Read-only users or a missing
        /// management principal yield an empty array. Only succeeded scopes are returned; failures
        /// show up only in the logs and message log.
        /// </summary>
        private async Task<appPermission[]> GrantPermissionsAsync(IGraphClient client, appPermission[] permissions, bool allUsers, bool waitForPrincipal)
        {
            try
            {
                var authUser = await authService.GetAuthenticatedUserAsync(client);

                if (authUser.IsReadonly())
                {
                    logger.Warn($"Unable to grant permissions under RO account {authUser.Name}");

                    return [];
                }

                var mgmtAppPrincipal = await GetGuardianPrincipalAsync(client, waitForPrincipal);

                if (string.IsNullOrEmpty(mgmtAppPrincipal?.Id))
                {
                    logger.WarnFormat("Prinicipal not found. {0}", application!.AppId);

                    return [];
                }

                // Lookup required permissions.
                var requiredPermissionsByApp = await LookupApplicationPermissionsAsync(client, permissions);

                var mgmtAppPermissions = await GetAllGrantsAsync(client, mgmtAppPrincipal.Id);

                string? userId = null;

                if (!allUsers)
                {
                    userId = authUser?.Id;
                }

                // The same userId goes to validation and granting, so the grants checked have the
                // same consent type as the ones written.
                var notGranted = ValidatePermissions(userId, requiredPermissionsByApp, mgmtAppPermissions);

                var result = await GrantConsentAsync(client, mgmtAppPrincipal.Id, userId, notGranted, requiredPermissionsByApp);

                if (result?.Succeeded?.Any() != true)
                {
                    return [];
                }

                return result.Succeeded.ToArray();
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to grant consent: {0}", ex);
            }

            return [];
        }

        /// <summary>
        /// Finds the management app's service principal. With retry false it queries once and
        /// returns null when nothing is found. With retry true, a Polly policy re-runs the query on
        /// NotFoundException up to 10 times, so there are at most 11 queries.
        /// </summary>
        private async Task<ServicePrincipal?> GetGuardianPrincipalAsync(IGraphClient client, bool retry)
        {
            if (!retry)
            {
                return await GetServicePrincipalByAppIdAsync(client, application!.AppId!);
            }

            var fallbackPolicy = Polly.Policy.Handle<NotFoundException>()
                                  .WaitAndRetryAsync(10, attempt =>
                                  {
                                      // Example: attempt 1 waits 501 ms and attempt 10 waits 510
                                      // ms, about 5 seconds in total.
                                      return TimeSpan.FromMilliseconds(500 + attempt);
                                  },
                                  (ex, delay) =>
                                  {
                                      logger.Warn($"Retrying principal retrieval. Delay: {delay}");
                                  });

            // ExecuteAndCaptureAsync does not rethrow. When retries run out, or on any other
            // exception, Result is default, so the caller gets null and checks for it.
            var result = await fallbackPolicy.ExecuteAndCaptureAsync(async () =>
            {
                var value = await GetServicePrincipalByAppIdAsync(client, application!.AppId!);

                // Turning an empty lookup into NotFoundException is what lets the policy retry it.
                if (value == null)
                {
                    throw new NotFoundException("Service principal was not found");
                }

                return value;
            });

            return result.Result;
        }

        /// <summary>
        /// Queries by the configured management application's app id and takes the first match, or
        /// null when nothing comes back.
        /// </summary>
        private async Task<ServicePrincipal?> GetServicePrincipalByAppIdAsync(IGraphClient client, string appId)
        {
            var items = await GetServicePrincipalsByAppIdAsync(client, [application!.AppId!]);

            return items.FirstOrDefault();
        }

        private async Task<IEnumerable<ServicePrincipal>> GetServicePrincipalsByAppIdAsync(IGraphClient client, IEnumerable<string> appIds)
        {
            // Builds one OData filter for all ids, so all resources are fetched in a single
            // request; for example ["a","b"] gives "appId eq 'a' or appId eq 'b'".
            var filter = string.Join(" or ", appIds.Select(c => $"appId eq '{c}'"));

            var items = (await client.GetEntitiesAsync<ServicePrincipal>("/servicePrincipals", new FilterOption(filter)))?.Values;

            // A null response or value list becomes an empty sequence, so callers never receive
            // null.
            return items ?? Enumerable.Empty<ServicePrincipal>();
        }

        /// <summary>
        /// Fetches a principal by object id. Any failure is logged and turned into null, which
        /// GetPermissionDetailsAsync treats as no details.
        /// </summary>
        private async Task<ServicePrincipal?> GetServicePrincipalAsync(IGraphClient client, string id)
        {
            try
            {
                var value = await client.GetEntityAsync<ServicePrincipal>($"servicePrincipals/{id}");

                return value;
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to get principal by id {id}", ex);

                return null;
            }
        }

        /// <summary>
        /// clientId on a grant is the object id of the client service principal, here the
        /// management principal.
        /// </summary>
        private async Task<IEnumerable<Oauth2PermissionGrant>> GetAllGrantsAsync(IGraphClient client, string clientId)
        {
            var items = (await client.GetEntitiesAsync<Oauth2PermissionGrant>("/oauth2PermissionGrants", new FilterOption($"clientId eq '{clientId}'")))?.Values;

            return items ?? Enumerable.Empty<Oauth2PermissionGrant>();
        }

        /// <summary>
        /// Finds the grants for one client, consent type and resource. When principalId is given,
        /// the results are narrowed in memory to that principal. GrantConsentAsync uses this to
        /// choose between patching an existing grant and posting a new one.
        /// </summary>
        private async Task<IEnumerable<Oauth2PermissionGrant>> GetGrantsAsync(IGraphClient client, string clientId, string consentType, string resourceId, string? principalId = null)
        {
            var filter = $"clientId eq '{clientId}' and consentType eq '{consentType}' and resourceId eq '{resourceId}'";

            var items = (await client.GetEntitiesAsync<Oauth2PermissionGrant>("/oauth2PermissionGrants", new FilterOption(filter)))?.Values;

            var grants = items ?? Enumerable.Empty<Oauth2PermissionGrant>();

            if (!principalId.IsEmpty())
            {
                grants = grants.Where(c => c.PrincipalId.IsIdEqual(principalId)).ToArray();
            }

            return grants;
        }

        /// <summary>
        /// Groups the wanted permissions by resource app id and resolves every resource principal
        /// with one query, producing one LookupResult per app id. Dictionary.Add throws on a null
        /// key, so every appId must be set.
        /// </summary>
        private async Task<Dictionary<string, LookupResult>> LookupApplicationPermissionsAsync(IGraphClient client, appPermission[] permissions)
        {
            var grouped = permissions.GroupBy(item => item.appId);

            var scpLookup = await GetServicePrincipalsByAppIdAsync(client, grouped.Select(item => item.Key));

            var result = new Dictionary<string, LookupResult>();

            foreach (var nextApp in grouped)
            {
                // The published scopes checked below come from the principal whose AppId matches
                // the group.
                var item = scpLookup.FirstOrDefault(c => c.AppId.Is(nextApp.Key));

                var id = item?.Id;

                // A resource that is absent from the tenant keeps all its names with Found false,
                // so ValidatePermissions reports all of them as not granted and GrantConsentAsync
                // skips that resource.
                if (string.IsNullOrWhiteSpace(id))
                {
                    logger.WarnFormat("Service principal not found. AppId: {0}", nextApp.Key);

                    result.Add(nextApp.Key!, new LookupResult { Found = false, ScopePermissions = nextApp.Select(item => item.name).ToList() });

                    continue;
                }

                var found = new List<string>();
                var missing = new List<string>();

                foreach (var nextPermission in nextApp)
                {
                    // Only enabled published scopes count. A disabled or unknown name goes to
                    // missing and is left out of the grant check.
                    var scope = item.PublishedPermissionScopes.Where(c => c.IsEnabled == true).FirstOrDefault(c => c.Value.Is(nextPermission.name));

                    if (scope != null)
                    {
                        found.Add(nextPermission.name);
                    }
                    else
                    {
                        missing.Add(nextPermission.name);
                        logger.Warn($"Scope permission not found. App: {nextApp.Key}, Permission: {nextPermission.name}");
                    }
                }

                result.Add(nextApp.Key!, new LookupResult { Found = true, Id = id, ScopePermissions = found, MissingPermissions = missing });
            }

            return result;
        }

        /// <summary>
        /// Returns the scope names that no counting grant covers, keyed by resource app id;
        /// resources with nothing missing are left out. A grant counts when its ResourceId is the
        /// resource principal and it is either Principal consent for principalId or AllPrincipals
        /// consent.
        /// </summary>
        private Dictionary<string, List<string>> ValidatePermissions(string? principalId,
                                                                     Dictionary<string, LookupResult> requiredPermissionsByApp,
                                                                     IEnumerable<Oauth2PermissionGrant>? mgmtAppPermissions)
        {
            // To support partial permissions we should use only found ones.
            // Check ALL PERMISSIONS!
            var notGranted = new Dictionary<string, List<string>>();

            foreach (var requiredPermissionByApp in requiredPermissionsByApp)
            {
                // Holds every name to check for this resource; notFound narrows it to the
                // unmatched ones.
                var missing = requiredPermissionByApp.Value.ScopePermissions;

                IEnumerable<string?>? notFound = null;

                if (!requiredPermissionByApp.Value.Found)
                {
                    logger.Warn($"Application that owns permissions is not found.");

                    notFound = missing;
                }
                else
                {
                    // Keeps only grants on this resource; an empty match goes on to the
                    // consent-type check below.
                    var appPermissions = mgmtAppPermissions?.Where(c => c.ResourceId.Is(requiredPermissionByApp.Value.Id)).ToList();

                    if (appPermissions == null)
                    {
                        logger.Warn($"Service principal permissions doesn't contain application permission group. Id: {requiredPermissionByApp.Value.Id}");

                        notFound = missing;
                    }
                    else
                    {
                        // && binds tighter than ||, so this reads as (Principal and matching
                        // principal id) or AllPrincipals.
                        var userAppRoles = appPermissions.Where(c => c.ConsentType.Is(PrincipalConsentType) && c.PrincipalId.Is(principalId) || c.ConsentType.Is(AllPrincipalsConsentType));

                        if (!userAppRoles.Any())
                        {
                            logger.Warn($"Service principal permissions doesn't contain neither user consent nor admin consent.");

                            notFound = missing;
                        }
                        else
                        {
                            // Grant scopes are space-separated strings, and the scopes of all
                            // counting grants are merged; for example "User.Read Mail.Read" and "
                            // openid" give {User.Read, Mail.Read, openid}. The set uses the
                            // default string comparer, so names must match in case exactly.
                            var consolidatedPermissions = userAppRoles.SelectMany(c => c.Scope.Split(" ", StringSplitOptions.RemoveEmptyEntries)).ToHashSet();

                            // This query is lazy and runs again for each Any and ToList against
                            // the same set.
                            notFound = missing.Where(c => !consolidatedPermissions.Contains(c));

                            if (notFound.Any())
                            {
                                logger.Warn($"Service principal permissions doesn't contain required permission.");
                            }
                        }
                    }
                }

                if (notFound != null && notFound.Any())
                {
                    logger.Warn($"Permissions not found. UserId: {principalId} Permissions: {string.Join(", ", notFound)}");
                    // ToList fixes the lazy query before it is stored.
                    notGranted.Add(requiredPermissionByApp.Key, notFound.ToList()!);
                }
            }

            return notGranted;
        }

        /// <summary>
        /// For each resource with scopes not yet granted, writes a grant that adds them. The first
        /// existing grant of the same client, consent type, resource and principal is patched with
        /// the extra scopes; otherwise a new grant is posted. Resources not found by the lookup are
        /// skipped. Each write records its scopes as succeeded or failed and sends a message
        /// through LogGrantedPermissionsAsync or LogFailedPermissionsAsync.
        /// </summary>
        private async Task<GrantResult> GrantConsentAsync(IGraphClient client, string servicePrincipalId, string? principalId, Dictionary<string, List<string>> notGranted, Dictionary<string, LookupResult> requiredPermissionsByApp)
        {
            var result = new GrantResult();

            foreach (var permByApp in notGranted)
            {
                if (requiredPermissionsByApp.TryGetValue(permByApp.Key, out var value) && value.Found)
                {
                    // Example: ["User.Read","Mail.Read"] gives "User.Read Mail.Read", and the new
                    // grant's Scope becomes " User.Read Mail.Read".
                    var scope = string.Join(' ', permByApp.Value);

                    // A null principalId selects AllPrincipals, so callers ask for consent for all
                    // users by passing null.
                    var permission = new Oauth2PermissionGrant
                    {
                        Scope = " " + scope,
                        ClientId = servicePrincipalId,
                        ConsentType = principalId == null ? AllPrincipalsConsentType : PrincipalConsentType,
                        PrincipalId = principalId,
                        ResourceId = value.Id,
                        ExpiryTime = DateTimeOffset.MaxValue
                    };

                    // Looks up grants of the same kind as the one being built, so only such a
                    // grant is extended.
                    var appGrants = await GetGrantsAsync(client, servicePrincipalId, permission.ConsentType, permission.ResourceId, permission.PrincipalId);

                    if (appGrants?.Any() == true)
                    {
                        var patch = appGrants.FirstOrDefault();

                        // Appends to the grant's existing scopes, for example "openid" becomes
                        // "openid User.Read Mail.Read", and the whole entity is sent as the patch.
                        patch.Scope += " " + scope;

                        try
                        {
                            logger.Info($"Update grant {patch.Id} Scope {scope} Resource: {value.Id} Principal: {servicePrincipalId}");

                            await client.PatchAsync($"/oauth2PermissionGrants/{patch.Id}", patch);

                            result.AddSucceeded(permByApp.Key, permByApp.Value);

                            // Logs the new grant object rather than the patch, so only the newly
                            // added scopes are reported.
                            await LogGrantedPermissionsAsync(client, permission);
                            // Skips the POST below once the patch has worked.
                            continue;
                        }
                        catch (Exception ex)
                        {
                            logger.Info($"Failed to update grant {patch.Id} Scope {scope} Resource: {value.Id} Principal: {servicePrincipalId} Error: {ex.Message}");

                            // After a failed patch, control falls through to the POST below.
                            result.AddFailed(permByApp.Key, permByApp.Value);

                            await LogFailedPermissionsAsync(client, permission, ex);
                        }
                    }

                    try
                    {
                        logger.Info($"Granting permission. Scope {scope} Resource: {value.Id} Principal: {servicePrincipalId}" );

                        // StartTime is set only on posted grants; ExpiryTime was set to the
                        // maximum value when the grant was built.
                        permission.StartTime = DateTimeOffset.UtcNow;

                        await client.PostAsync("/oauth2PermissionGrants", permission);

                        result.AddSucceeded(permByApp.Key, permByApp.Value);

                        await LogGrantedPermissionsAsync(client, permission);
                    }
                    catch (Exception ex)
                    {
                        result.AddFailed(permByApp.Key, permByApp.Value);

                        logger.Info($"Failed to grant permission. Scope {scope} Resource: {value.Id} Principal: {servicePrincipalId} Error: {ex.Message}");

                        await LogFailedPermissionsAsync(client, permission, ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Flattens a map of resource app id to scope names into pairs, for example {"A":
        /// ["x","y"]} gives (A,x) and (A,y). Null or empty input gives an empty array.
        /// </summary>
        private static appPermission[] ConvertPermissions(Dictionary<string, string[]>? scopePermissions)
        {
            if (scopePermissions?.Any() != true)
            {
                return Array.Empty<appPermission>();
            }

            return scopePermissions.SelectMany(item => item.Value.Select(value => new appPermission { appId = item.Key, name = value })).ToArray();
        }

        /// <summary>
        /// Sends one debug message per scope in the grant, naming the scope and its application by
        /// display name when known and falling back to the raw names. Every exception is swallowed,
        /// so this logging cannot fail a grant.
        /// </summary>
        private async Task LogGrantedPermissionsAsync(IGraphClient client, Oauth2PermissionGrant grant)
        {
            try
            {
                // Null when the tenant lookup fails, in which case the message is sent with a null
                // target.
                var tenant = await GetTenantAsync(client);

                var permissions = await GetPermissionDetailsAsync(client, grant);

                foreach (var nextItem in permissions)
                {
                    await messageLogger.LogMessageAsync(null, null, null, target: tenant,
                                                        severity: severity.debug, parameters: null, errors: null,
                                                        message: Messages.Creds_OfficePermissionsGranted,
                                                        messageArgs: [nextItem.userConsentDisplayName ?? nextItem.name, nextItem.applicationDisplayName ?? nextItem.appId, nextItem.name]);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Failure counterpart of LogGrantedPermissionsAsync, with error severity and the exception
        /// message as an extra argument; it swallows its own exceptions in the same way.
        /// </summary>
        private async Task LogFailedPermissionsAsync(IGraphClient client, Oauth2PermissionGrant grant, Exception error)
        {
            try
            {
                var tenant = await GetTenantAsync(client);

                var permissions = await GetPermissionDetailsAsync(client, grant);

                foreach (var nextItem in permissions)
                {
                    await messageLogger.LogMessageAsync(null, null, null, target: tenant,
                                                        severity: severity.error, parameters: null, errors: null,
                                                        message: Messages.Creds_OfficePermissionsGrantFailed,
                                                        messageArgs: [nextItem.userConsentDisplayName ?? nextItem.name, nextItem.applicationDisplayName ?? nextItem.appId, nextItem.name, error.Message]);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Builds the tenant link used as the message target. Errors are logged and give null.
        /// </summary>
        private async Task<softLink?> GetTenantAsync(IGraphClient client)
        {
            try
            {
                var tenant = await tenantService.GetTenantAsync(client);

                return new softLink
                {
                    objectName = tenant.Name,
                    id = tenant.Id,
                    linkType = "microsoft.graph.msGraphTenant",
                    objectPath = GraphPath.Build(GraphPath.MsGraphTenants, tenant.Id)
                };
            }
            catch (Exception ex)
            {
                logger.Error("Failed to get tenant info", ex);
            }

            return null;
        }

        /// <summary>
        /// Gets a list of permission details by the service principal id and permission name.
        /// </summary>
        /// <param name="client"></param>
        /// <param name="apiPrincipalId">Service Principal ID of the resource that permissions are related to.</param>
        /// <param name="names">System names of the permissions.</param>
        /// <returns>The list of permission details.</returns>
        private async Task<IEnumerable<appPermissionDetails>> GetPermissionDetailsAsync(IGraphClient client, string apiPrincipalId, IEnumerable<string> names)
        {
            // Filter by app ID and name, check cache.
            if (apiPrincipalId.IsEmpty() || names?.Any() != true)
            {
                // An empty principal id or no names gives an empty result without any Graph call.
                return [];
            }

            // Each name is served from the cache when present; otherwise a placeholder holding
            // only the name is created, with id still null.
            var result = names.Select(name =>
            {
                // Example: principal "p1" and name "User.Read" give the key "p1_User.Read".
                var key = apiPrincipalId + "_" + name;

                if (permissionDetails.TryGetValue(key, out var perm) && perm != null)
                {
                    return perm;
                }

                return new appPermissionDetails { name = name };
            }).ToArray();

            // Cached entries always have id set (see below), so only new placeholders are selected
            // here.
            var missing = result.Where(c => c.id == null);

            if (missing.Any())
            {
                // The resource principal is fetched once for all missing names.
                IEnumerable<PermissionScope?>? missingDetails = null;
                string? appName = null;
                string? appId = null;

                try
                {
                    // Get principal permission definitions.

                    var principal = await GetServicePrincipalAsync(client, apiPrincipalId);

                    // GetServicePrincipalAsync returns null on failure, which leaves these values
                    // null so the fallbacks below apply.
                    missingDetails = principal?.PublishedPermissionScopes;

                    appName = principal?.AppDisplayName ?? principal?.DisplayName;

                    appId = principal?.AppId;
                }
                catch (Exception ex)
                {
                    logger.Warn($"Unable to find principal for app {apiPrincipalId}", ex);
                }

                foreach (var perm in missing)
                {
                    // Falls back to the principal id when the app name is unknown.
                    perm.applicationDisplayName = appName ?? apiPrincipalId;

                    var details = missingDetails?.FirstOrDefault(c => c.Value.Is(perm.name));

                    if (details != null)
                    {
                        // Found in MS Graph, fill in the details.
                        perm.enabled = details.IsEnabled ?? true;
                        // Only a scope whose Type matches "Admin" is marked as needing admin
                        // consent.
                        perm.adminConsentRequired = details.Type.Is("Admin");
                        perm.adminConsentDescription = details.AdminConsentDescription;
                        perm.adminConsentDisplayName = details.AdminConsentDisplayName;
                        perm.userConsentDescription = details.UserConsentDescription;
                        perm.userConsentDisplayName = details.UserConsentDisplayName;
                    }

                    // id falls back to the scope name, so every processed entry leaves the
                    // placeholder state and is not fetched again, even when no details were found.
                    perm.id = details?.Id?.ToString() ?? perm.name;

                    perm.appId = appId;

                    // Cache details.
                    var key = apiPrincipalId + "_" + perm.name;

                    // TryAdd keeps an entry that another call may have added first, while the
                    // returned result still holds this call's object. Entries without details are
                    // cached too, so a failed lookup is not repeated for that key.
                    permissionDetails.TryAdd(key, perm);
                }
            }

            return result;
        }

        /// <summary>
        /// Turns a grant into a details lookup, using its ResourceId as the resource principal and
        /// its Scope as the names.
        /// </summary>
        private Task<IEnumerable<appPermissionDetails>> GetPermissionDetailsAsync(IGraphClient client, Oauth2PermissionGrant grant)
        {
            // Trim drops the leading space added when the grant was built, so " User.Read
            // Mail.Read" gives ["User.Read","Mail.Read"].
            var names = grant.Scope.Trim().Split(' ');
            var principalId = grant.ResourceId;

            return GetPermissionDetailsAsync(client, principalId!, names);
        }

        #endregion
    }
}
