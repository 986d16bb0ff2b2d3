/*
 * Gives the rest of the API one place to read admin units, rules, groups, extensions, scopes and
 * role lists, each routed through the cache service. The tenant-wide getters build their data with
 * the service connection, passed where the per-user overloads pass the caller's
 * AuthenticationInfo. The per-user results therefore follow that caller's rights. Loading is
 * handed to the cache extensions as a factory delegate. The three private List helpers turn the
 * communication manager's sequences into dictionaries keyed by id.
 */
namespace Cyverex.Api.Core.Services
{
    using System;
    using System.Collections.Generic;
    using Cyverex.Api.Core.Contracts;
    using Cyverex.Api.Core.Contracts.Contexts;
    using Cyverex.Api.Core.Contracts.Security;
    using Cyverex.Api.Core.Extensions;
    using Cyverex.PolicyManager.Common;
    using AttrPolicyHelper = Cyverex.PolicyManager.Common.AttrPolicyHelper;

    internal sealed class AdminObjectsService : Contracts.Services.IAdminObjectsService
    {
        private readonly Contracts.Services.IServiceConnectionService serviceConnectionService;
        private readonly ICommunicationManager communicationManager;
        private readonly ICacheService cacheService;

        public AdminObjectsService(Contracts.Services.IServiceConnectionService serviceConnectionService, ICommunicationManager communicationManager, ICacheService cacheService)
        {
            this.serviceConnectionService = serviceConnectionService;
            this.communicationManager = communicationManager;
            this.cacheService = cacheService;
        }

        public IReadOnlyDictionary<Guid, AdminUnitWebQuery> GetAllAdminUnits()
        {
            // The lambda delays reading ServiceConnection and making the communication call until
            // the cache extension invokes it, so this method fetches nothing itself.
            return CacheServiceExtensions.GetAllAdminUnits(this.cacheService, () => ListAdminUnits(this.serviceConnectionService.ServiceConnection, this.communicationManager));
        }

        public IReadOnlyDictionary<Guid, PolicyRule> GetAllRules()
        {
            return CacheServiceExtensions.GetAllRules(this.cacheService, () => ListRules(this.serviceConnectionService.ServiceConnection, this.communicationManager));
        }

        public IReadOnlyDictionary<Guid, PolicyRule> GetAllGroups()
        {
            return CacheServiceExtensions.GetAllGroups(this.cacheService, () => ListGroups(this.serviceConnectionService.ServiceConnection, this.communicationManager));
        }

        public IEnumerable<PmExtension> GetAllExtensions()
        {
            // Extension data passes the connection and communication manager directly instead of a
            // factory, so ServiceConnection is read on every call.
            return CacheServiceExtensions.GetAllExtensions(this.cacheService, this.serviceConnectionService.ServiceConnection, this.communicationManager);
        }

        public HashSet<string> GetEnabledExtensionIds()
        {
            return CacheServiceExtensions.GetEnabledExtensionIds(this.cacheService, this.serviceConnectionService.ServiceConnection, this.communicationManager);
        }

        public IEnumerable<ExtSetVal> GetExtensionSettings(string extId)
        {
            return CacheServiceExtensions.GetExtensionSettings(this.cacheService, extId, this.serviceConnectionService.ServiceConnection, this.communicationManager);
        }

        /// <summary>
        /// Role and scope lookups use the cache service's own methods with the caller's identity;
        /// AccessCheckService builds its decisions on these two.
        /// </summary>
        public UserResourcesAccessList GetResourcesAccessList(AuthenticationInfo authInfo)
        {
            return this.cacheService.GetResourcesAccessList(authInfo, this.communicationManager);
        }

        public IEnumerable<AttrPolicyHelper.ScopeActionInfo> GetScopes(AuthenticationInfo authInfo)
        {
            return this.cacheService.GetScopeActionInfo(authInfo, this.communicationManager);
        }

        public AttributePolicyHolder GetAttributePolicyInfo(AuthenticationInfo authInfo)
        {
            return CacheServiceExtensions.GetAttributePolicyInfo(this.cacheService, authInfo, this.communicationManager);
        }

        public IReadOnlyDictionary<Guid, AdminUnitWebQuery> GetAdminUnits(AuthenticationInfo authInfo)
        {
            // In this per-user variant the factory captures authInfo, so a load it triggers runs
            // with that caller's rights rather than the service connection's.
            return CacheServiceExtensions.GetAdminUnits(this.cacheService, authInfo, () => ListAdminUnits(authInfo, this.communicationManager));
        }

        public IReadOnlyDictionary<Guid, PolicyRule> GetRules(AuthenticationInfo authInfo)
        {
            return CacheServiceExtensions.GetRules(this.cacheService, authInfo, () => ListRules(authInfo, this.communicationManager));
        }

        public IReadOnlyDictionary<Guid, PolicyRule> GetGroups(AuthenticationInfo authInfo)
        {
            return CacheServiceExtensions.GetGroups(this.cacheService, authInfo, () => ListGroups(authInfo, this.communicationManager));
        }

        /// <summary>
        /// Indexer assignment is used instead of Add, so a repeated AdminUnitId does not throw. Two
        /// units with the same id leave only the later one in the dictionary.
        /// </summary>
        private static IReadOnlyDictionary<Guid, AdminUnitWebQuery> ListAdminUnits(AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            var dictionary = new Dictionary<Guid, AdminUnitWebQuery>();
            foreach (AdminUnitWebQuery adminUnit in communicationManager.GetAdminUnits(authInfo))
            {
                dictionary[adminUnit.AdminUnitId] = adminUnit;
            }

            return dictionary;
        }

        /// <summary>
        /// Rules use the same keying by RuleId, with the last duplicate winning;
        /// HasAnySelfServiceAccess probes the resulting dictionary with TryGetValue.
        /// </summary>
        private static IReadOnlyDictionary<Guid, PolicyRule> ListRules(AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            var dictionary = new Dictionary<Guid, PolicyRule>();
            foreach (PolicyRule rule in communicationManager.ListRules(authInfo))
            {
                dictionary[rule.RuleId] = rule;
            }

            return dictionary;
        }

        /// <summary>
        /// Groups come back as PolicyRule objects and are also keyed by RuleId, with the last
        /// duplicate winning.
        /// </summary>
        private static IReadOnlyDictionary<Guid, PolicyRule> ListGroups(AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            var dictionary = new Dictionary<Guid, PolicyRule>();
            foreach (PolicyRule group in communicationManager.ListGroups(authInfo))
            {
                dictionary[group.RuleId] = group;
            }

            return dictionary;
        }
    }
}
