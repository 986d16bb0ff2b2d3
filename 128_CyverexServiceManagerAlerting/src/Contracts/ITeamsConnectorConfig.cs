/*
 * Extends IConnectorConfig with the target team and channel as GraphObjects, default mentions as
 * TeamsIdentitySet values, and an async lookup of the service account.
 */
using Cyverex.ServiceManager.Office365.Teams.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface ITeamsConnectorConfig : IConnectorConfig
    {
        GraphObject Team { get; }
        GraphObject Channel { get; }
        IEnumerable<TeamsIdentitySet> DefaultMentions { get; }

        /// <summary>
        /// Gets the service account from connector configuration.
        /// </summary>
        Task<GraphObject> GetServiceAccountAsync();
    }
}
