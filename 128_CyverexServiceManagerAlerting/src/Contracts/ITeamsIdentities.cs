/*
 * Declares two ways to resolve a TeamsIdentitySet for a mention identity type: from a name with an
 * optional object path, or from an existing GraphObject entity.
 */
using Cyverex.ServiceManager.Office365.Teams.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface ITeamsIdentities
    {
        Task<TeamsIdentitySet> GetIdentitySetAsync(mentionIdentityType identityType, string name, string objectPath = null);

        Task<TeamsIdentitySet> GetIdentitySetAsync(mentionIdentityType identityType, GraphObject entity);
    }
}
