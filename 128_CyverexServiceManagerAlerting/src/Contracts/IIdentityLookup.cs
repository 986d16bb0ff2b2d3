/*
 * Declares async GraphObject lookups of a user by one address or by several candidate addresses,
 * of a team, and of a channel within a team, each with an optional tenant id.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IIdentityLookup
    {
        Task<GraphObject> LookupUserAsync(string address, string tenantId = null);

        Task<GraphObject> LookupAnyUserAsync(IEnumerable<string> addresses, string tenantId = null);

        Task<GraphObject> LookupTeamAsync(string name, string tenantId = null);

        Task<GraphObject> LookupChannelAsync(string name, string teamId, string tenantId = null);
    }
}
