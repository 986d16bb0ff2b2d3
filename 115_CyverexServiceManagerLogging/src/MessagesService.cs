/*
 * Offers message helpers built on the request service: it wraps an action-message sink so its
 * messages are linked to extra objects, unlinks such objects, and finds the highest severity among
 * stored messages. Both severity lookups build a filter string matching each message severity, run
 * one search sorted on severity, and read severity from the first hit. Any miss, absent field or
 * exception gives none.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Logging
{
    public class MessagesService : IMessagesService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;

        public MessagesService(ILog logger, IRequestService requestService)
        {
            this.logger = logger;
            this.requestService = requestService;
        }

        public IActionMessages CreateLinkedMessages(IActionMessages source, params string[] linkedObjects)
        {
            // With a null or empty list the source is returned as is, with no wrapper.
            if (linkedObjects != null && linkedObjects.Any())
            {
                return new LinkedMessages(source, linkedObjects, requestService);
            }

            return source;
        }

        public async Task UnlinkMessagesAsync(params string[] linkedObjects)
        {
            if (linkedObjects?.Any() == true)
            {
                foreach (var linkedObject in linkedObjects)
                {
                    // Objects are unlinked one at a time, each awaited before the next, with null
                    // as the second argument.
                    await requestService.UnlinkAsync(linkedObject, null);
                }
            }
        }

        /// <summary>
        /// Get highest severity of messages whose execution path begins with given value.
        /// </summary>
        /// <param name="messagesPath">Messages path.</param>
        public Task<severity> GetHighestSeverityByPathAsync(string messagesPath)
        {
            // Produces a filter such as "severity eq 'a' or severity eq 'b'", one term per value
            // from GetMessageSeverities. The filter only restricts severity; messagesPath, passed
            // as the search path, scopes the results.
            var options = string.Join(" or ", SeverityExtension.GetMessageSeverities()
                .Select(s => $"{nameof(severity)} eq '{s}'"));

            return GetHighestSeverityAsync(options, messagesPath);
        }

        /// <summary>
        /// Get highest severity of messages with given parent.
        /// </summary>
        /// <param name="parentId">Messages parent id.</param>
        public Task<severity> GetHighestSeverityByParentAsync(string parentId)
        {
            var options = string.Join(" or ", SeverityExtension.GetMessageSeverities()
                .Select(s => $"{nameof(severity)} eq '{s}'"));

            // Single quotes are doubled so the id stays inside its quoted literal, for example a'b
            // becomes 'a''b'; a null id gives ''. The parentheses make the and apply to every
            // severity alternative.
            var filter = $"{nameof(parentId)} eq '{parentId?.Replace("'", "''")}' and ({options})";

            return GetHighestSeverityAsync(filter, GraphPath.Messages);
        }

        private async Task<severity> GetHighestSeverityAsync(string filter, string path)
        {
            try
            {
                var options = new QueryOption[]
                {
                    new FilterOption(filter),
                    new OrderOption(nameof(severity), false)
                };

                // Requests only the severity and message fields and takes the first result of the
                // severity ordering as the highest.
                var result = await requestService.SearchFirstAsync(path,
                    new[] { nameof(severity), nameof(executionMessage.message) },
                    options);

                // none is returned when nothing matches, when the field is absent and, through the
                // catch below, when the search throws.
                return result?.Get(nameof(severity), severity.none) ?? severity.none;
            }
            catch
            {
                return severity.none;
            }
        }
    }
}
