/*
 * Fetches policy data through the communication manager and caches it under string keys in an
 * ICacheService. Each accessor builds a key and hands GetOrAdd either a lambda that calls the
 * communication manager with the caller's authentication info, or a loader supplied by the caller.
 * Keys made by SessionKey add the caller's auth type and SID or object id, so each identity gets
 * its own entry. GetEnabledExtensionIds is computed from the cached extension list and is not
 * cached itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;
using PolicyRule = Cyverex.PolicyManager.Common.PolicyRule;
using AttrPolicyHelper = Cyverex.PolicyManager.Common.AttrPolicyHelper;

namespace Cyverex.Api.Core.Extensions
{
    internal static class CacheServiceExtensions
    {
        /// <summary>
        /// The rule and group lists are filtered by the caller's rights, so their keys carry the
        /// caller's identity; the other keys are fixed strings, and the first caller's result is
        /// reused for all callers while the entry lives.
        /// </summary>
        internal static List<PolicyRule> GetAllRules(this ICacheService cacheService, AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            // The lambda leaves the ListRules call to the cache. This key starts with "AllRules",
            // which differs from the "AllRulesById" key used by the loader overload, so the list
            // and the dictionary stay separate entries.
            return cacheService.GetOrAdd(SessionKey("AllRules", authInfo), () => communicationManager.ListRules(authInfo));
        }
        
        internal static List<PolicyRule> GetAllGroups(this ICacheService cacheService, AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            return cacheService.GetOrAdd(SessionKey("AllGroups", authInfo), () => communicationManager.ListGroups(authInfo));
        }
        
        internal static List<PmExtension> GetAllExtensions(this ICacheService cacheService, AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            return cacheService.GetOrAdd("AllExtensions", () => communicationManager.GetModules(authInfo));
        }

        /// <summary>
        /// The ids of the extensions that are enabled, from the cached extension list.
        /// </summary>
        internal static HashSet<string> GetEnabledExtensionIds(this ICacheService cacheService, AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            // Builds a new set on each call from the cached list, so callers may change it freely.
            // The comparison is ordinal and ignores case, so ids that differ only in case collapse
            // into one, and lookups ignore case too.
            return new HashSet<string>(GetAllExtensions(cacheService, authInfo, communicationManager).Where(e => e.IsEnabled).Select(e => e.Id), StringComparer.OrdinalIgnoreCase);
        }

        internal static IEnumerable<ExtSetVal> GetExtensionSettings(this ICacheService cacheService, string extId, AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            // Each extension id gets its own entry, because the id is appended to the prefix. No
            // caller identity is part of this key.
            return cacheService.GetOrAdd("ExtensionSettings:" + extId, () => communicationManager.GetExtSetting(authInfo, extId));
        }

        /// <summary>
        /// Tenant-wide lists, loaded with the service connection's identity by the given loader.
        /// </summary>
        internal static IReadOnlyDictionary<Guid, AdminUnitWebQuery> GetAllAdminUnits(this ICacheService cacheService, Func<IReadOnlyDictionary<Guid, AdminUnitWebQuery>> load)
        {
            return cacheService.GetOrAdd("AllAdminUnitsById", load);
        }

        internal static IReadOnlyDictionary<Guid, PolicyRule> GetAllRules(this ICacheService cacheService, Func<IReadOnlyDictionary<Guid, PolicyRule>> load)
        {
            // The "ById" suffix keeps these dictionary entries apart from the list entries, which
            // use the "AllRules" and "AllGroups" prefixes and hold a different value type.
            return cacheService.GetOrAdd("AllRulesById", load);
        }

        internal static IReadOnlyDictionary<Guid, PolicyRule> GetAllGroups(this ICacheService cacheService, Func<IReadOnlyDictionary<Guid, PolicyRule>> load)
        {
            return cacheService.GetOrAdd("AllGroupsById", load);
        }

        /// <summary>
        /// Per-session lists and access data: the key carries the caller's identity, so one caller's view never
        /// reaches another.
        /// </summary>
        internal static IReadOnlyDictionary<Guid, AdminUnitWebQuery> GetAdminUnits(this ICacheService cacheService, AuthenticationInfo authInfo, Func<IReadOnlyDictionary<Guid, AdminUnitWebQuery>> load)
        {
            // This has the same value type as GetAllAdminUnits but uses a session key, so the
            // tenant-wide and per-caller dictionaries never overwrite each other.
            return cacheService.GetOrAdd(SessionKey("AdminUnits", authInfo), load);
        }

        internal static IReadOnlyDictionary<Guid, PolicyRule> GetRules(this ICacheService cacheService, AuthenticationInfo authInfo, Func<IReadOnlyDictionary<Guid, PolicyRule>> load)
        {
            return cacheService.GetOrAdd(SessionKey("Rules", authInfo), load);
        }

        internal static IReadOnlyDictionary<Guid, PolicyRule> GetGroups(this ICacheService cacheService, AuthenticationInfo authInfo, Func<IReadOnlyDictionary<Guid, PolicyRule>> load)
        {
            return cacheService.GetOrAdd(SessionKey("Groups", authInfo), load);
        }

        internal static UserResourcesAccessList GetResourcesAccessList(this ICacheService cacheService, AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            // The key depends only on name, auth type and SID or object id, so two sessions of the
            // same identity share one access list entry.
            return cacheService.GetOrAdd(SessionKey("ResourcesAccessList", authInfo), () => communicationManager.GetResourcesAccessList(authInfo));
        }

        internal static IEnumerable<AttrPolicyHelper.ScopeActionInfo> GetScopeActionInfo(this ICacheService cacheService, AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            return cacheService.GetOrAdd(SessionKey("ScopeActionInfo", authInfo), () => communicationManager.GetScopesLimitInfo(authInfo));
        }

        internal static AttributePolicyHolder GetAttributePolicyInfo(this ICacheService cacheService, AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            return cacheService.GetOrAdd(SessionKey("AttributePolicyInfo", authInfo), () => communicationManager.GetAttributePolicyInfo(authInfo, false));
        }

        private static string SessionKey(string name, AuthenticationInfo authInfo)
        {
            // The key format is name:authType:id. For example, name "Rules", auth type A and SID S
            // give "Rules:A:S". When ObjectSid is null, the string form of ObjectId is used
            // instead. With a null authInfo every ?. yields null, which concatenation treats as
            // empty, so all such calls share the key "Rules::".
            return name + ":" + authInfo?.AuthType + ":" + (authInfo?.ObjectSid ?? authInfo?.ObjectId.ToString());
        }
    }
}
