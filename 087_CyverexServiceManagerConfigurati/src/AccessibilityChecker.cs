/*
 * Decides, per managed system and entity type, whether the account signed in to an Office tenant
 * may read that type, and caches each verdict. The public entry points resolve a system and an EDM
 * entity type, either from an object path or from a type name and system id. They then look in a
 * two-level cache keyed by system GUID and entity type. On a miss, CheckImplAsync picks the exo
 * auth checker or the Azure auth checker and applies a role rule for the type's group. Cached
 * results, failures included, stay until OnUpdate or OnDelete drops the whole entry for that
 * system.
 */
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System.Collections.Concurrent;
using System.Security.Principal;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using static Cyverex.ServiceManager.Common.Contracts.StringExtension;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Models;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Configuration
{
    /// <summary>
    /// Verifies that we can read an instance of a given type from the underlying managed system.
    /// </summary>
    internal sealed class AccessibilityChecker : IAccessibilityChecker, IManagementSystemCache
    {
        #region Fields
        // Services.
        private readonly log4net.ILog logger;
        private readonly IQueryFactory queryFactory;
        private readonly IAzureAuthChecker authService;
        private readonly IExoAuthChecker exoAuthChecker;

        // Settings
        private readonly HashSet<IEdmEntityType> teamTypes;
        /// <summary>
        /// The exo types are split over three sets so that CheckExoAsync can pair each type with
        /// its own access failure stored on the authenticated user.
        /// </summary>
        private readonly HashSet<IEdmEntityType> exoMbxTypes;
        private readonly HashSet<IEdmEntityType> exoRcptTypes;
        private readonly HashSet<IEdmEntityType> exoRcptPermisionTypes;
        private readonly HashSet<IEdmEntityType> azureRMTypes;

        // Cache.
        private readonly IDisplayTypes displayTypes;
        private readonly ISchema schema;
        private readonly IManagementSystems managedSystems;
        /// <summary>
        /// The outer key is the system id parsed as a GUID, and the inner map holds one result per
        /// entity type; systems whose id is not a GUID are never cached.
        /// </summary>
        private readonly ConcurrentDictionary<Guid /*system id*/, ConcurrentDictionary<IEdmEntityType, AccessibilityCheckResult>> cache;
        #endregion

        #region Constructor
        public AccessibilityChecker(log4net.ILog logger
            , ISchema schema
            , IAzureAuthChecker authService
            , IExoAuthChecker exoAuthChecker
            , IQueryFactory queryFactory
            , IManagementSystems managedSystems
            , IDisplayTypes displayTypes)
        {
            this.queryFactory = queryFactory;
            this.logger = logger;
            this.authService = authService;
            this.displayTypes = displayTypes;
            this.managedSystems = managedSystems;
            this.exoAuthChecker = exoAuthChecker;
            this.schema = schema;

            // The type sets are resolved from the schema once, here, and every later membership
            // test runs against these instances.
            teamTypes = new HashSet<IEdmEntityType>(new[]{
                    schema.GetEntityType("microsoft.graph.team")!,
                    schema.GetEntityType("microsoft.graph.channel")!
            });

            exoMbxTypes = new HashSet<IEdmEntityType>(new[]{
                    schema.GetEntityType("microsoft.exo.mailbox")!,
            });

            exoRcptTypes = new HashSet<IEdmEntityType>(new[]{
                    schema.GetEntityType("microsoft.exo.recipient")!
            });

            exoRcptPermisionTypes = new HashSet<IEdmEntityType>(new[]{
                    schema.GetEntityType("microsoft.exo.recipientPermission")!,
            });

            azureRMTypes = new HashSet<IEdmEntityType>(new[]{
                    schema.GetEntityType("cyverex.azureRM.azureRoleAssignment")!,
                    schema.GetEntityType("cyverex.azureRM.azureRoleDefinition")!
            });

            this.cache = new ConcurrentDictionary<Guid, ConcurrentDictionary<IEdmEntityType, AccessibilityCheckResult>>();
        }
        #endregion

        #region IAccessibilityChecker
        public async Task<AccessibilityCheckResult> CheckAsync(string objectPath)
        { 
            // A path that maps to no managed system yields a default result, which is returned
            // without caching.
            var system = await managedSystems.TryGetSystemByEntityPathAsync(objectPath);
            if (system == null)
                return new AccessibilityCheckResult();

            // The entity type comes from the parsed path, not from the system.
            var path = this.queryFactory.CreatePath(objectPath);
            return await CheckAsync(path.EntityType, system);
        }

        public async Task<AccessibilityCheckResult> CheckAsync(string objectType, string systemId)
        {
            var system = await this.managedSystems.TryGetSystemAsync(systemId);
            if (system == null)
                return new AccessibilityCheckResult();

            // An unknown type name passes a null type on, and the private CheckAsync turns that
            // into an uncached default result.
            var entityType = schema.GetEntityType(objectType);
            return await CheckAsync(entityType, system);
        }

        public AccessibilityCheckResult Check(string objectType, string systemId)
        {
            // Blocks the caller until the async check completes.
            return AsyncHelper.Run(() => CheckAsync(objectType, systemId));
        }
        #endregion

        #region IManagementSystemCache
        public void OnUpdate(object sender, ManagedSystemUpdateArgs args)
        {
            // Drops every cached verdict for the system, so the next check runs the full check
            // again.
            ClearTypeCache(args.SystemId);
        }

        public void OnDelete(object sender, ManagedSystemUpdateArgs args)
        {
            ClearTypeCache(args.SystemId);
        }
        #endregion

        #region Private
        private void ClearTypeCache(string? systemId)
        {
            // Null, empty or non-GUID ids are ignored; a valid id removes the whole inner map for
            // that system, not single types.
            if(!string.IsNullOrEmpty(systemId))
            { 
                if(Guid.TryParse(systemId, out var id))
                    this.cache.TryRemove(id, out _);
            }
        }

        private Task<AccessibilityCheckResult> CheckAsync(IEdmEntityType? entityType, GraphObject? system)
        {
            // The system id must parse as a GUID, otherwise a default result is returned and
            // nothing is cached.
            var id = system?.GetId();
            if (entityType == null || string.IsNullOrEmpty(id) || !Guid.TryParse(id, out var systemId))
                return Task.FromResult(new AccessibilityCheckResult());

            // Each GetOrAdd creates an entry on a miss, and the inner factory runs the real check
            // synchronously. ConcurrentDictionary may invoke a factory more than once under
            // contention but keeps only one value, so concurrent first callers can run the check
            // twice yet all receive the stored result.
            return Task.FromResult(
                this.cache
                .GetOrAdd(systemId, _ => new())
                .GetOrAdd(entityType, _ => AsyncHelper.Run(() => CheckImplAsync(entityType!, system))));
        }

        private async Task<AccessibilityCheckResult> CheckImplAsync(IEdmEntityType? entityType, GraphObject? system)
        {
            var result = new AccessibilityCheckResult();
            // With a null type or system id, the fresh result is returned before any field is set.
            if (entityType == null || system?.GetId() == null)
                return result;

            try
            {
                result.ObjectType = entityType?.FullName();
                // DisplayObjectType falls back to the full type name when displayTypes has no
                // entry for it.
                result.DisplayObjectType = this.displayTypes.GetDisplayType(result.ObjectType) ?? result.ObjectType;
                result.SystemId = system.GetId();

                // Systems whose object type is neither of the two tenant types return here, with
                // only the type and system fields filled.
                if (!IsOfficeTenant(system))
                    return result;

                // Exo types authenticate through exoAuthChecker; all other types go through
                // authService with a fixed id argument.
                if (IsExoType(entityType!))
                {
                    var user = await this.exoAuthChecker.GetAuthenticatedUserAsync(result.SystemId);
                    // With no authenticated user, the result returns with Account unset and no
                    // failure recorded.
                    if (user == null)
                        return result;

                    result.Account = user?.Name;
                    await CheckExoAsync(result, user!, entityType!);
                }
                else 
                { 
                    var user = await this.authService.GetAuthenticatedUserAsync(result.SystemId, "ac560269-2c17-4bac-81e0-376644cf5f99");
                    if (user == null)
                        return result;

                    result.Account = user?.Name;

                    // Teams and channel types are tested first, then the Azure role types, and
                    // anything else falls to the generic rule.
                    if (teamTypes.Contains(entityType!))
                        await CheckTeamsAsync(result, user!);
                    else if (azureRMTypes.Contains(entityType!))
                        await CheckAzureRMAsync(result, user!);
                    else 
                        await CheckGenericGraphAsync(result, user!);
                }
            }
            catch (Exception e)
            {
                // Any exception from authentication or the checks is logged as a warning and
                // stored as the failure, with its status code. It is then cached like any other
                // verdict.
                this.logger.Warn($"Failed to check access to {entityType?.FullTypeName()} of {system.GetName()}", e);
                result.SetFailure(e, e.GetStatusCode());
            }
            
            return result;
        }

        /// <summary>
        /// Resolves the result through the path overload and throws the exception held in
        /// AccessFailure; with no failure it returns normally.
        /// </summary>
        public async Task CheckAndThrowAsync(string objectPath)
        { 
            var result = await CheckAsync(objectPath) ;
            if (result?.AccessFailure != null) 
                throw result.AccessFailure;
        }

        private Task CheckTeamsAsync(AccessibilityCheckResult result, AuthenticatedAzureUser user)
        {
            // Requires global admin or Teams admin; unlike the generic rule, a global reader gets
            // no read-only fallback here.
            if (!user.IsGlobalAdmin() && !user.IsTeamsAdmin())
                result.SetFailure(Errors.Creds_TeamsNotAccessible.SafeFormat(result.DisplayObjectType!, user.Name!));

            return Task.CompletedTask;
        }

        private bool IsExoType(IEdmEntityType type) => exoMbxTypes.Contains(type) || exoRcptTypes.Contains(type) || exoRcptPermisionTypes.Contains(type);

        private Task CheckExoAsync(AccessibilityCheckResult result, AuthenticatedExoUser user, IEdmEntityType type)
        {
            // A global admin gets full access, a global reader gets read-only, and anyone else
            // gets a failure.
            if (!user.IsGlobalAdmin())
            {
                if (user.IsGlobalReader())
                    result.Readonly = true;
                else
                    result.SetFailure(Errors.Creds_GraphTypeNotAccessible.SafeFormat(result.DisplayObjectType!, user.Name!));
            }

            // The per-type failures on the user are consulted only while the result still reports
            // Accessible after the role check. The first matching set wins: for example, a mailbox
            // type with MailboxAccessFailure set gets that exception and its status code.
            if(result.Accessible)
            {
                if (user.MailboxAccessFailure != null && exoMbxTypes.Contains(type))
                    result.SetFailure(user.MailboxAccessFailure, user.MailboxAccessFailure.GetStatusCode());
                else if (user.RecipientAccessFailure != null && exoRcptTypes.Contains(type))
                    result.SetFailure(user.RecipientAccessFailure, user.RecipientAccessFailure.GetStatusCode());
                else if (user.RecipientPermissionsAccessFailure != null && exoRcptPermisionTypes.Contains(type))
                    result.SetFailure(user.RecipientPermissionsAccessFailure, user.RecipientPermissionsAccessFailure.GetStatusCode());
            }

            return Task.CompletedTask;
        }

        private Task CheckAzureRMAsync(AccessibilityCheckResult result, AuthenticatedAzureUser user)
        {
            // Only a global admin passes; a global reader fails here as well.
            if (!user.IsGlobalAdmin())
                result.SetFailure(Errors.Creds_TypeNotAccessibleGlobalAdminMissing.SafeFormat(result.DisplayObjectType!, user.Name!));

            return Task.CompletedTask;
        }

        private Task CheckGenericGraphAsync(AccessibilityCheckResult result, AuthenticatedAzureUser user)
        {
            // Same role rule as the exo check, but without any per-type failures.
            if (!user.IsGlobalAdmin())
            {
                if (user.IsGlobalReader())
                    result.Readonly = true;
                else
                    result.SetFailure(Errors.Creds_GraphTypeNotAccessible.SafeFormat(result.DisplayObjectType!, user.Name!));
            }

            return Task.CompletedTask;
        }

        internal static bool IsOfficeTenant(GraphObject system)
        {
            // Only these two exact object type strings count as a tenant; a null type returns
            // false.
            var type = system.GetObjectType();
            return type != null && (type == "microsoft.graph.msGraphTenant" || type == "cyverex.graph.managedTenant");
        }
        #endregion
    }
}
