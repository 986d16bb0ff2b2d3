/*
 * Memoises three whole-list lookups from the communication manager in the cache service, under the
 * fixed keys "AllRules", "AllGroups" and "AllExtensions". Each extension hands GetOrAdd a factory
 * that calls the manager with the given authInfo. None of the keys includes any part of authInfo.
 */
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;
using PolicyRule = Cyverex.PolicyManager.Common.PolicyRule;

namespace Cyverex.Api.Core.Extensions
{
    internal static class CacheServiceExtensions
    {
        internal static List<PolicyRule> GetAllRules(this ICacheService cacheService, AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            // The factory captures authInfo and communicationManager, so the manager is called
            // only if GetOrAdd runs the factory.
            return cacheService.GetOrAdd("AllRules", () => communicationManager.ListRules(authInfo));
        }
        
        internal static List<PolicyRule> GetAllGroups(this ICacheService cacheService, AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            return cacheService.GetOrAdd("AllGroups", () => communicationManager.ListGroups(authInfo));
        }
        
        internal static List<PmExtension> GetAllExtensions(this ICacheService cacheService, AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            return cacheService.GetOrAdd("AllExtensions", () => communicationManager.GetModules(authInfo));
        }
    }
}
