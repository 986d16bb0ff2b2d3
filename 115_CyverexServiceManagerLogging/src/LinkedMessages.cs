/*
 * Wraps another IActionMessages so that each message it produces is also linked to a fixed set of
 * graph objects. Each reporting, creating or saving call goes to the wrapped source first. The
 * returned message then passes through LinkAsync, which attaches it to every linked object path
 * through the request service. Level checks and UpdateMessageAsync return no new message and pass
 * straight through without linking. Link failures are ignored, so callers get the source's message
 * back even when linking fails.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.Logging
{
    public class LinkedMessages : IActionMessages
    {
        private readonly IRequestService requestService;
        private readonly IActionMessages source;
        /// <summary>
        /// Object paths that each message is linked to. A null or empty array makes the wrapper a
        /// plain pass-through.
        /// </summary>
        private readonly string[] linkedObjects;

        public LinkedMessages(IActionMessages source, string[] linkedObjects, IRequestService requestService)
        {
            this.source = source;
            this.linkedObjects = linkedObjects;
            this.requestService = requestService;
        }

        public async Task<executionMessage> ReportAsync(string messageTemplate, params object[] args)
        {
            var message = await source.ReportAsync(messageTemplate, args).ConfigureAwait(false);

            return await LinkAsync(message).ConfigureAwait(false);
        }

        public async Task<executionMessage> ReportAsync(GraphObject target, string messageTemplate, params object[] args)
        {
            var message = await source.ReportAsync(target, messageTemplate, args).ConfigureAwait(false);

            return await LinkAsync(message).ConfigureAwait(false);
        }

        public async Task<executionMessage> ReportErrorAsync(string messageTemplate, params object[] args)
        {
            var message = await source.ReportErrorAsync(messageTemplate, args).ConfigureAwait(false);

            return await LinkAsync(message).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the other overloads, this one does not call the source's matching
        /// ReportErrorAsync. It formats the template with SafeFormat here, then sends the text and
        /// target to the general ReportAsync with error severity.
        /// </summary>
        public async Task<executionMessage> ReportErrorAsync(GraphObject target, string messageTemplate, params object[] args)
        {
            var message = await source.ReportAsync(messageTemplate.SafeFormat(args), severity.error, null, target).ConfigureAwait(false);

            return await LinkAsync(message).ConfigureAwait(false);
        }

        public async Task<executionMessage> ReportWarningAsync(string messageTemplate, params object[] args)
        {
            var message = await source.ReportWarningAsync(messageTemplate, args).ConfigureAwait(false);

            return await LinkAsync(message).ConfigureAwait(false);
        }

        public async Task<executionMessage> ReportWarningAsync(GraphObject target, string messageTemplate, params object[] args)
        {
            var message = await source.ReportWarningAsync(target, messageTemplate, args).ConfigureAwait(false);

            return await LinkAsync(message).ConfigureAwait(false);
        }

        public async Task<executionMessage> ReportAsync(string message, severity severity = severity.informational, objectCategory[]? categories = null, GraphObject? target = null)
        {
            var msg = await source.ReportAsync(message, severity, categories, target).ConfigureAwait(false);

            return await LinkAsync(msg).ConfigureAwait(false);
        }

        public async Task<executionMessage> ReportVerificationtAsync(string message, severity severity, GraphObject? target)
        {
            var msg = await source.ReportVerificationtAsync(message, severity, target).ConfigureAwait(false);

            return await LinkAsync(msg).ConfigureAwait(false);
        }

        /// <summary>
        /// A level query creates no message, so there is nothing to link.
        /// </summary>
        public Task<bool> HasSeverityAsync(severity severity)
        {
            return source.HasSeverityAsync(severity);
        }

        public async Task<executionMessage> CreateMessageAsync(string message, severity severity, objectCategory[]? categories, GraphObject? target)
        {
            var msg = await source.CreateMessageAsync(message, severity, categories, target).ConfigureAwait(false);

            return await LinkAsync(msg).ConfigureAwait(false);
        }

        /// <summary>
        /// The updated message is not linked again. Only newly returned messages are linked.
        /// </summary>
        public Task<executionMessage> UpdateMessageAsync(string messageId, string message, DateTime? creationTime = null)
        {
            return source.UpdateMessageAsync(messageId, message, creationTime);
        }

        public async Task<executionMessage> SaveMessageAsync(string message, severity severity, GraphObject? target)
        {
            var msg = await source.SaveMessageAsync(message, severity, target).ConfigureAwait(false);

            return await LinkAsync(msg).ConfigureAwait(false);
        }

        public Task<bool> IsLevelEnabledAsync(severity severity)
        {
            return source.IsLevelEnabledAsync(severity);
        }

        public async Task<executionMessage> LogEventAsync(GraphObject host, GraphObject target, EventLogId eventId,
            keyValuePair[]? parameters, executionError[]? errors, params object[] messageArgs)
        {
            var msg = await source.LogEventAsync(host, target, eventId, parameters, errors, messageArgs).ConfigureAwait(false);

            return await LinkAsync(msg).ConfigureAwait(false);
        }

        /// <summary>
        /// Links a message to every linked object and returns the same instance, so each wrapper
        /// can return its result directly.
        /// </summary>
        private async Task<executionMessage> LinkAsync(executionMessage message) 
        {
            // Linking is skipped when there are no linked objects or the source returned no
            // message. A null message is returned as null.
            if (linkedObjects is not { Length: > 0 } || message == null)
                return message;

            // Uses the message's own object path when it has one. Otherwise it builds a path under
            // the Messages root from the message id.
            var msgPath = message.objectPath ?? GraphPath.Build(GraphPath.Messages, message.id);

        
            // Links are made one at a time, in array order, and each is awaited before the next
            // starts.
            foreach (var obj in linkedObjects!)
            {
                try
                {
                    // A failure on one object is swallowed, so the remaining objects are still
                    // linked and the message is still returned.
                    await requestService.LinkAsync(obj, msgPath, ExecutionFlow.Attached).ConfigureAwait(false);
                }
                catch
                { 
                }
            }

            return message;
        }
    }
}
