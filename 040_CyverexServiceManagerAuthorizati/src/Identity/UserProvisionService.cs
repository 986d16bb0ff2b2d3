/*
 * Provisions authenticated identities and checks cached accounts for later requests.
 * TryProvisionUserAsync is the entry point: it gathers role names from the matching user
 * principal, its group claims and, for synced Windows users, the on-premises principal and its
 * groups. It adds them to the identity as role claims, then finds an account by source type and
 * external id and either updates it or creates one carrying those claims.
 * ValidatePrincipalAccountAsync checks a principal's account through a one-hour cache entry keyed
 * "auth_" plus the account id, and ResetCacheAsync removes that entry. Most graph reads and writes
 * pass ExecutionFlow.ForceSource.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Authorization.Extensions;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Claims;
using log4net;
using System.Security.Principal;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Authorization.Identity
{
    using Schema = Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
    using Identity = Cyverex.ServiceManager.Authentication.Contracts.Models.Identity;

    /// <summary>
    /// Service for user account and group management
    /// </summary>
    internal sealed class UserProvisionService : IUserProvisionService
    {
        #region Fields
        private readonly ILog logger;
        private readonly IApplication application;
        private readonly ICacheService cacheService;
        private readonly IRequestService requestService;
        /// <summary>
        /// Used only to fetch the Windows group SIDs of a synced user in GetSyncedUserRolesAsync.
        /// </summary>
        private readonly IPrincipalLookupService lookupService;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="UserProvisionService"/> class.
        /// </summary>
        public UserProvisionService(ILog logger, IApplication application, IRequestService requestService, ICacheService cacheService, 
            IPrincipalLookupService lookupService)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.lookupService = lookupService;
            this.cacheService = cacheService;
            this.application = application;
        }

        /// <summary>
        /// Try to provision user - get the account or create the account and the group, if needed.
        /// </summary>
        /// <param name="identity">Authenticated user</param>
        /// <returns>User permission</returns>
        public async Task<bool> TryProvisionUserAsync(Identity identity)
        {
            // Runs before the try block, so a null identity throws to the caller instead of being
            // turned into false.
            EnsureThat.EnsureArg.IsNotNull(identity, nameof(identity));

            try
            {
                GraphObject account = null;

                // Bypass adds a GlobalAdmin role without any lookup, agent requests keep the
                // claims they arrived with, and all other identities resolve roles from the graph.
                // In every branch an account is still found or created afterwards.
                if (identity.BypassCheck)
                {
                    logger.Warn("Provision: Bypass check for user " + identity.Username);

                    identity.Claims.Add(new Claim(ClaimTypes.Role, "GlobalAdmin"));
                }
                else if (identity.IdentitySource == IdentitySource.Agent)
                {
                    logger.Info("Provision: Claims already exist for agent requests Username = " + identity.Username);
                }
                else
                {
                    var roles = await GetIdentityRolesAsync(identity);

                    // An identity with no role from any source is rejected before any account is
                    // created or updated.
                    if (!roles.Any())
                    {
                        logger.Warn("Provision: No roles found for user " + identity.Username);

                        return false;
                    }

                    identity.Claims.AddRange(roles);
                }

                // Runs after the claims are added because both UpdateAccountAsync and
                // CreateAccountAsync copy identity.Claims onto the account, so the roles resolved
                // above are stored with it.
                account = await GetAccountAsync(identity);

                if (account == null) return false;

                // SubjectId and Disabled are set before the disabled check, so the caller still
                // sees the account state when false is returned.
                identity.SubjectId = account.GetId();
                identity.Disabled = account.IsDisabled();

                if (account.IsDisabled())
                {
                    logger.Warn($"Provision: Account is disabled. User name: {identity.Username} Account: {account}");

                    return false;
                }

                // True only when the account returned by the graph has a non-empty id.
                return !string.IsNullOrEmpty(identity.SubjectId);
            }
            catch (Exception ex)
            {
                // Any failure, such as a failed search, create or update, is logged and becomes
                // false; nothing is rethrown.
                logger.Warn("Failed to provision user " + identity.Username + " Error: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Validate the principal account.
        /// If the principal is validated, it will extend the cache for this account.
        /// </summary>
        /// <param name="principal">Account principal</param>
        /// <returns></returns>
        /// <exception cref="ForbiddenException">If there is no account id or failed to find the account, or the account is disabled</exception>
        public async Task ValidatePrincipalAccountAsync(ClaimsPrincipal principal)
        {
            // A null principal yields a null id, which is rejected by the empty check below, but
            // only after the starting-state check.
            var accountId = principal?.GetAccountId();

            // While the application is starting, every principal is refused, including the service
            // principal.
            if (application.State == ApplicationState.Starting)
            {
                logger.Warn($"Provision: application is starting. Principal forbidden: {principal}");

                throw new ForbiddenException();
            }

            if (string.IsNullOrEmpty(accountId))
            {
                logger.Warn($"Provision: no account id. Principal forbidden: {principal}");

                throw new ForbiddenException();
            }

            // The service principal id, compared ordinally, skips both the cache and the graph
            // lookup.
            if (string.Equals(accountId, ServicePrincipal.Id, StringComparison.Ordinal))
            {
                logger.Warn($"Provision: service account validated. Principal {principal}");

                return;
            }

            var key = GetCacheKey(accountId);

            // The cached value itself is not used; the call matters only because the factory
            // throws ForbiddenException for a missing or disabled account, and that exception
            // reaches the caller. The factory runs only when no entry exists for the key.
            await cacheService.GetOrAddSlideAsync(key, async () =>
            {
                // This read uses ForceProxy, unlike the provisioning calls, which use ForceSource.
                var account = await requestService.TryGetAsync(GraphPath.Build(GraphPath.Accounts, accountId),
                    flow: ExecutionFlow.ForceProxy);

                if (account == null)
                {
                    logger.Warn("Provision: no account for identity " + accountId);

                    throw new ForbiddenException();
                }

                if (account.IsDisabled())
                {
                    logger.Warn($"Provision: account is disabled {account}");

                    throw new ForbiddenException();
                }

                return account;
            }, TimeSpan.FromHours(1));
        }

        /// <summary>
        /// Reset the cache
        /// </summary>
        public Task ResetCacheAsync(string accountId)
        {
            // A null or empty id is ignored. Otherwise the same key as in validation is removed,
            // so the next validation reloads the account.
            if (!string.IsNullOrEmpty(accountId))
            {
                logger.Info("Provision: account is updated " + accountId);

                var key = GetCacheKey(accountId);

                cacheService.Remove(key);
            }

            return Task.CompletedTask;
        }

        private string GetCacheKey(string accountId)
        {
            // GUID ids are normalized so differently written forms share one entry;
            // Guid.ToString() gives lowercase hyphenated text, so "ABCDEF01-…" becomes
            // "auth_abcdef01-…". Ids that are not GUIDs are used as given.
            if (Guid.TryParse(accountId, out var id))
            {
                accountId = id.ToString();
            }

            var key = $"auth_{accountId}";

            return key;
        }

        private async Task<GraphObject> GetAccountAsync(Identity identity)
        {
            // An account is matched only by source type and external id; a match is updated in
            // place, otherwise a new account is created.
            var account = await FindAccountAsync(identity);

            if (account != null)
            {
                account = await UpdateAccountAsync(account, identity);
            }
            else
            {
                account = await CreateAccountAsync(identity);
            }

            return account;
        }

        private async Task<IEnumerable<Claim>> GetIdentityRolesAsync(Identity identity)
        {
            var userPrincipal = await FindUserPrincipalAsync(identity);

            // A disabled principal blocks every role, including group and synced ones. A principal
            // that is not found does not: group and synced roles are still collected.
            if (userPrincipal != null && userPrincipal.IsDisabled())
            {
                logger.Warn($"Provision: User principal {identity.Username} is found, but disabled. Source: {identity.IdentitySource}");

                return Array.Empty<Claim>();
            }

            if (userPrincipal != null)
            {
                // The principal object read above is not reloaded, so roles still come from the
                // values fetched before this update.
                await UpdateUserPrincipalAsync(userPrincipal, identity);
            }

            var memberOfGroups = await GetGroupsAsync(identity);
            var roles = GetPrincipalRoles(userPrincipal).ToList();

            roles.AddRange(memberOfGroups.SelectMany(item => GetPrincipalRoles(item)));

            roles.AddRange(await GetSyncedUserRolesAsync(identity));

            // Distinct compares role names case-sensitively; each remaining name becomes one Role
            // claim.
            return roles.Distinct().Select(item => new Claim(ClaimTypes.Role, item));
        }

        private IEnumerable<string> GetPrincipalRoles(GraphObject entity)
        {
            if (entity == null)
            {
                return Array.Empty<string>();
            }

            // The roles collection is present because the principal queries expand it. Each item's
            // "claim" string is a role name, and items without one are skipped.
            var roles = entity.GetAsGraphCollection("roles");

            if (roles == null || !roles.Any())
            {
                return Array.Empty<string>();
            }

            return roles.Select(item => item.Get<string>("claim")).Where(item => item != null).ToArray();
        }

        private async Task UpdateUserPrincipalAsync(GraphObject user, Identity identity)
        {
            try
            {
                var update = new GraphObject();

                // The external id is written only when the principal has none; an existing
                // non-empty value is never overwritten.
                if (!user.Get<string>("externalId", string.Empty).Any())
                {
                    //  Set the external ID if needed
                    update.Set("externalId", identity.ExternalId);
                }

                var name = user.Get<string>("name", string.Empty);
                var alternateName = user.Get<string>("alternateName", string.Empty);

                // Case-insensitive comparison: a rename happens only when the username matches
                // neither the name nor the alternate name, and then both fields are replaced, the
                // alternate name with whatever the identity holds.
                if (string.Compare(name, identity.Username, true)!=0                    
                    && string.Compare(alternateName, identity.Username, true) != 0)
                {
                    update.Set("name", identity.Username);
                    update.Set("alternateName", identity.AlternateName);
                }

                // No request is sent when neither field changed.
                if (!update.IsEmpty())
                {
                    var id = user.Get<string>("objectPath");

                    await requestService.UpdateAsync(id, update, true, ExecutionFlow.ForceSource);
                }
            }
            catch (Exception ex)
            {
                // A failed update is only logged, so role resolution continues with the principal
                // as read.
                logger.Warn($"Failed to update user principal {user}: {ex.Message}");
            }
        }

        private async Task<GraphObject> CreateAccountAsync(Identity identity)
        {
            // The new account stores all claims gathered so far, including the role claims added
            // in TryProvisionUserAsync.
            var userAccount = new Schema.account
            {
                sourceType = identity.IdentitySource.ToSourceType(),
                name = identity.Username,
                externalId = identity.ExternalId,
                claims = identity.Claims.Select(item => new Schema.authorityClaim
                {
                    type = item.Type,
                    value = item.Value,
                    issuer = item.Issuer
                }).ToArray(),
                sourceId = identity.SystemId
            };

            logger.Info("Provision: Creating account " + identity.Username + ". External Id: " + identity.ExternalId);

            var account = await requestService.CreateAsync(GraphPath.Accounts, userAccount,
                ExecutionFlow.ForceSource);

            return account;
        }


        private async Task<GraphObject> UpdateAccountAsync(GraphObject existing, Identity identity)
        {
            var update = new GraphObject();

            // The stored claims are replaced with the identity's current claims, so roles removed
            // from the graph drop off the account on the next sign-in. The external id is left
            // alone, since the account was found by it.
            update.Set("claims", identity.Claims.Select(item => new Schema.authorityClaim
            {
                type = item.Type,
                value = item.Value,
                issuer = item.Issuer
            }).ToArray());
            update.Set("name", identity.Username);

            logger.Info($"Provision: Updating account {identity.Username}. External Id: {identity.ExternalId} Account: {existing}");

            var objectPath = existing.GetObjectPath();

            var response = await requestService.UpdateAsync<GraphObject>(objectPath,
                update, true, ExecutionFlow.ForceSource);

            return response;
        }

        private async Task<GraphObject> FindAccountAsync(Identity identity)
        {
            var sourceType = identity.IdentitySource.ToSourceType();
            // Matches on the account's source type and the identity's external id, using the first
            // result returned.
            var filter = $"{nameof(Schema.account.sourceType)} eq '{sourceType}' and {nameof(Schema.account.externalId)} eq '{identity.ExternalId}'";

            var account = await requestService.SearchFirstAsync(GraphPath.Accounts,
                options: new[] { new FilterOption(filter) }, 
                flow: ExecutionFlow.ForceSource);

            return account;
        }

        private async Task<IEnumerable<GraphObject>> GetGroupsAsync(Identity identity)
        {            
            // Group ids come only from GroupSid claims on the identity.
            var ids = identity.Claims.Where(item => item.Type == ClaimTypes.GroupSid).Select(item => item.Value).ToArray();

            logger.Info($"Identity {identity.Username} Group IDs:\r\n{string.Join("\r\n", ids)}");

            if (ids == null || !ids.Any())
            {
                // No group claims means no group query.
                return Array.Empty<GraphObject>();
            }
            
            var sourceType = identity.IdentitySource.ToSourceType();

            var groups = await GetGroupsAsync(ids, sourceType);

            logger.Info("Found groups: " + string.Join("\r\n", groups.Select(o=>o.ToString())));

            return groups;
        }

        private async Task<IEnumerable<GraphObject>> GetGroupsAsync(IEnumerable<string> groupIds, 
            Schema.sourceAuthority sourceType)
        {
            var groups = new List<GraphObject>();

            //  Onprem LDAP groups with builtins do not have externalId to search by
            if (sourceType == Schema.sourceAuthority.windowsOrActiveDirectory)
            {
                // This filter is lazy, so it is applied again each time Skip enumerates the
                // sequence below.
                groupIds = groupIds.Where(sid => !sid.IsBuiltinSid());
            }

            var skip = 0;

            while (true)
            {
                // Ids are queried ten at a time; for example, 23 ids give queries for 10, 10 and
                // 3, and the following empty chunk ends the loop.
                var chunk = groupIds.Skip(skip).Take(10).ToArray();

                if (!chunk.Any()) break;

                var filterAny = string.Join(" or ", chunk.Select(item => $"externalId eq '{item}'"));
                // Only enabled group principals of the given source are matched, and only their
                // id, name and expanded roles are requested.
                var filter = $"{nameof(Schema.authorityPrincipal.source)} eq '{sourceType}' and {nameof(Schema.authorityPrincipal.type)} eq '{Schema.principalType.group}' and ({filterAny}) and {nameof(Schema.authorityPrincipal.disabled)} eq false";

                var options = new QueryOption[]
                {
                    new FilterOption(filter),
                    new ExpandOption(nameof(Schema.authorityPrincipal.roles))
                };

                var items = await requestService.SearchAllAsync(GraphPath.Principals,
                    options: options, flow: ExecutionFlow.ForceSource,
                    attributes: new[] { nameof(Schema.authorityPrincipal.id), nameof(Schema.authorityPrincipal.name), nameof(Schema.authorityPrincipal.roles) });

                groups.AddRange(items);

                // Advancing by the chunk length keeps each id in exactly one query.
                skip += chunk.Length;
            }

            return groups;
        }

        private async Task<GraphObject> FindUserPrincipalAsync(Identity identity)
        {
            var sourceType = identity.IdentitySource.ToSourceType();
            var baseFilter = $"{nameof(Schema.authorityPrincipal.source)} eq '{sourceType}' and {nameof(Schema.authorityPrincipal.type)} eq '{Schema.principalType.user}'";
            // One query matches the username against name or alternate name, or the external id
            // against externalId; when several principals match, the first returned is used.
            var filter = $"{baseFilter} and ({nameof(Schema.authorityPrincipal.name)} eq '{identity.Username.EscapeValue()}'"
                + $" or {nameof(Schema.authorityPrincipal.externalId)} eq '{identity.ExternalId}'"
                + $" or {nameof(Schema.authorityPrincipal.alternateName)} eq '{identity.Username.EscapeValue()}')";
            var options = new QueryOption[]
            {
                new FilterOption(filter),
                new ExpandOption(nameof(Schema.authorityPrincipal.roles))
            };

            var user = await requestService.SearchFirstAsync(GraphPath.Principals,
                options: options, flow: ExecutionFlow.ForceSource);

            // The fallback runs only when the identity has an alternate name and nothing was
            // found. This second query passes no execution flow.
            if (user == null && identity.AlternateName != null)
            {
                //  Search by the secondary login name
                var filterByAlternate = $"{baseFilter} and ({nameof(Schema.authorityPrincipal.alternateName)} eq '{identity.AlternateName.EscapeValue()}'"
                    + $" or {nameof(Schema.authorityPrincipal.name)} eq '{identity.AlternateName.EscapeValue()}')";
                var optionsByAlternate = new QueryOption[]
                {
                    new FilterOption(filterByAlternate),
                    new ExpandOption(nameof(Schema.authorityPrincipal.roles))
                };

                user = await requestService.SearchFirstAsync(GraphPath.Principals,
                    options: optionsByAlternate);
            }

            return user;
        }

        private async Task<IEnumerable<string>> GetSyncedUserRolesAsync(Identity identity)
        {
            var roles = new List<string>();

            // Synced roles apply only to Windows-source identities that have claims.
            if (identity.IdentitySource != IdentitySource.Windows || identity.Claims == null)
            {
                return roles;
            }

            // The value of this claim is used as the externalId of a windowsOrActiveDirectory user
            // principal and as the input to the membership lookup.
            var onPremClaim = identity.Claims.FirstOrDefault(item => item.Type == "onPremisesSecurityIdentifier");

            if (onPremClaim == null || onPremClaim.Value == null)
            {
                return roles;
            }

            GraphObject onPremUser = null;

            try
            {
                const Schema.sourceAuthority sourceType = Schema.sourceAuthority.windowsOrActiveDirectory;                
                var filter = $"{nameof(Schema.authorityPrincipal.source)} eq '{sourceType}' and {nameof(Schema.authorityPrincipal.type)} eq '{Schema.principalType.user}' and {nameof(Schema.authorityPrincipal.externalId)} eq '{onPremClaim.Value}'";
                var options = new QueryOption[]
                {
                    new FilterOption(filter),
                    new ExpandOption(nameof(Schema.authorityPrincipal.roles))
                };

                onPremUser = await requestService.SearchFirstAsync(GraphPath.Principals, options: options);

                // A missing or disabled on-premises principal adds no direct roles, but the group
                // membership lookup below still runs.
                if (onPremUser == null)
                {
                    logger.Info("OnPrem principal was not found for the synced user " + identity.Username);
                }
                else if (onPremUser.IsDisabled())
                {
                    logger.Info($"Found a disabled onprem principal for synced user {identity.Username}: {onPremUser.GetName()} ");
                }
                else
                {
                    logger.Info($"Found an onprem principal for synced user {identity.Username}: {onPremUser.GetName()} ");

                    roles.AddRange(GetPrincipalRoles(onPremUser));
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged and does not stop the group lookup.
                logger.Warn("Failed to find an onprem principal " + identity.Username, ex);
            }

            try
            {
                // The returned SIDs go through the same chunked group search, with builtin SIDs
                // filtered out for this source.
                var sids = await lookupService.GetWindowsUserMembershipAsync(onPremClaim.Value);

                if (sids != null && sids.Any())
                {
                    var groups = await GetGroupsAsync(sids, Schema.sourceAuthority.windowsOrActiveDirectory);
                    var groupRoles = groups.SelectMany(item => GetPrincipalRoles(item));

                    roles.AddRange(groupRoles);

                    logger.Warn("Found on-prem groups: " + string.Join("; ", groups.Select(item => item.GetName())));
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to retrieve onprem groups of '" + identity.Username + "'", ex);
            }

            // Whatever roles were found before any failure are returned; both lookup failures are
            // swallowed.
            return roles;
        }
    }
}
