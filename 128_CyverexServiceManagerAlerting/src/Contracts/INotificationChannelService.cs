using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    /// <summary>
    /// Manages notification channels and sends rule notifications through them.
    /// </summary>
    public interface INotificationChannelService
    {
        /// <summary>
        /// Adds new notification channel to the collection.
        /// </summary>
        /// <param name="collectionPath">The request path.</param>
        /// <param name="connectorLinks">The connectors to add to the soft link collection.</param>
        Task CreateChannelsAsync(string collectionPath, IEnumerable<softLink> connectorLinks);

        /// <summary>
        /// Sends the rule's notification about the target item.
        /// </summary>
        Task SendNotificationAsync(notificationRule rule, GraphObject targetItem);

        /// <summary>
        /// Validates an update to a channel before it is applied.
        /// </summary>
        Task ValidateAsync(IRequestPath channelPath, GraphObject update);
    }
}
