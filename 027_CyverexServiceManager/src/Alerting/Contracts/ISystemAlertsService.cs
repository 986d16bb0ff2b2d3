/*
 * Declares the system-alerts service, which creates, updates and dismisses alerts and looks them
 * up by a metadata string.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface ISystemAlertsService
    {
        /// <summary>
        /// Returns nothing. Unlike CreateAsync, it takes no correlation id.
        /// </summary>
        Task CreateOrUpdateAsync(string subject, alertAction[] actions, severity severity, bool dimissable, string metadata, string message = null, bool autoHide = false, bool sendToChannels = false, string ownerId = null);

        /// <summary>
        /// Returns the created systemAlert and is the only creation method that accepts a
        /// correlationId.
        /// </summary>
        Task<systemAlert> CreateAsync(string subject, alertAction[] actions, severity severity, bool dimissable, string metadata, string message = null, bool autoHide = false, bool sendToChannels = false, string ownerId = null, string correlationId = null);

        Task UpdateAsync(string id, string title);

        Task DismissAsync(string id);

        Task DismissByMetaAsync(string meta);

        /// <summary>
        /// Takes a collection of metadata values instead of one.
        /// </summary>
        Task DismissByMetaAsync(IEnumerable<string> meta);

        /// <summary>
        /// Yields strings rather than systemAlert objects, unlike the two lookups below.
        /// </summary>
        Task<IEnumerable<string>> GetActiveAsync(string meta);

        Task<systemAlert> GetLastActiveAsync(string meta);

        Task<systemAlert> GetLastAsync(string meta);
    }
}
