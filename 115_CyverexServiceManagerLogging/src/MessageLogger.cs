using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using System;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Logging
{
    public partial class MessageLogger : IMessageLogger
    {
        private readonly ILog log;
        private readonly Lazy<IRequestService> requestService;
        private readonly IEventLog eventLogger;
        private readonly IEventLogService eventLogService;
        private readonly IMessageLogService messageLogService;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageLogger"/> class.
        /// </summary>
        public MessageLogger(ILog log, IFactory<IRequestService> requestService,
            IEventLogService eventLogService, IMessageLogService messageLogService, IEventLog eventLogger)
        {
            this.log = log;
            this.eventLogger = eventLogger;
            // The request service is resolved on first use rather than at construction, so
            // building a logger never asks the factory for an instance.
            this.requestService = new Lazy<IRequestService>(() => { return requestService.GetInstance(); });
            this.eventLogService = eventLogService;
            this.messageLogService = messageLogService;
        }

        /// <summary>
        /// Logs a message against a target object.
        /// </summary>
        /// <param name="executionPath">Job execution path.</param>
        /// <param name="source">Source object which produced this message.</param>
        /// <param name="host">Host of the source object.</param>
        /// <param name="target">Object on which this action took place.</param>
        /// <param name="severity">Message severity.</param>
        /// <param name="parameters">Input parameters.</param>
        /// <param name="errors">Output errors.</param>
        /// <param name="message">Message.</param>
        /// <param name="args">Message format args.</param>
        public Task<executionMessage> LogMessageAsync(string executionPath, GraphObject? source, GraphObject? host,
            GraphObject? target, severity severity, keyValuePair[]? parameters, executionError[]? errors, string message, params object[] args)
        {
            return LogMessageAsync(executionPath, source, host, target, severity, null, parameters, errors, message, args);
        }

        /// <summary>
        /// Logs a message against a target object.
        /// </summary>
        /// <param name="executionPath">Job execution path.</param>
        /// <param name="source">Source object which produced this message.</param>
        /// <param name="host">Host of the source object.</param>
        /// <param name="target">Object on which this action took place.</param>
        /// <param name="severity">Message severity.</param>
        /// <param name="categories">Additional categories which define this message.</param>
        /// <param name="parameters">Input parameters.</param>
        /// <param name="errors">Output errors.</param>
        /// <param name="message">Message.</param>
        /// <param name="args">Message format args.</param>
        public async Task<executionMessage> LogMessageAsync(string executionPath, GraphObject? source, GraphObject? host,
            GraphObject? target, severity severity, objectCategory[]? categories, keyValuePair[]? parameters, executionError[]? errors, string message, params object[] args)
        {
            // A null message is dropped before formatting, so nothing reaches the system log or
            // the store and the caller gets null.
            if (message == null)
                return null;

            var executionMessage = AllocateMessage(executionPath, source, host, target, null, 
                severity, categories, parameters, errors, message, args);

            return await TryCreateMessageAsync(executionMessage);
        }

        /// <summary>
        /// Logs and emits an event against a target object.
        /// </summary>
        /// <param name="executionPath">Job execution path.</param>
        /// <param name="source">Source object which produced this message.</param>
        /// <param name="host">Host of the source object.</param>
        /// <param name="target">Object on which this action took place.</param>
        /// <param name="eventId">Event Id.</param>
        /// <param name="parameters">Input parameters.</param>
        /// <param name="errors">Output errors.</param>
        /// <param name="args">Message format args.</param>
        public Task<executionMessage> LogMessageAsync(string executionPath, GraphObject? source, GraphObject? host, 
            GraphObject? target, EventLogId eventId, keyValuePair[]? parameters, 
            executionError[]? errors, params object[] args)
        {
            return LogMessageAsync(executionPath, source, host, target, eventId, null, parameters, errors, args);
        }

        /// <summary>
        /// Logs and emits an event against a target object.
        /// </summary>
        /// <param name="executionPath">Job execution path.</param>
        /// <param name="source">Source object which produced this message.</param>
        /// <param name="host">Host of the source object.</param>
        /// <param name="target">Object on which this action took place.</param>
        /// <param name="eventId">Event Id.</param>
        /// <param name="categories">Additional categories which define this message.</param>
        /// <param name="parameters">Input parameters.</param>
        /// <param name="errors">Output errors.</param>
        /// <param name="args">Message format args.</param>
        public async Task<executionMessage> LogMessageAsync(string executionPath, GraphObject? source, GraphObject? host, 
            GraphObject? target, EventLogId eventId, objectCategory[]? categories, keyValuePair[]? parameters, 
            executionError[]? errors, params object[] args)
        {
            var def = Events.Get(eventId);
            // An event id with no registered descriptor is ignored: no system event, no log line
            // and no stored message, and the result is null.
            if (def == null)
                return null;

            var executionMessage = AllocateMessage(executionPath, source, host, target, def.ResourceId, def.Severity, 
                categories, parameters, errors, def.ResourceMessage, args);

            // The system event is written before the message is stored, so it is emitted even when
            // storage is disabled for this severity or the store call fails.
            await WriteEventAsync(def, executionMessage);

            return await TryCreateMessageAsync(executionMessage);
        }

        /// <summary>
        /// Updates an existing message.
        /// </summary>
        /// <param name="messageId">Message id.</param>
        /// <param name="message">Message.</param>
        /// <param name="creationTime">Optional creation time.</param>
        public Task<executionMessage> UpdateMessageAsync(string messageId, string message, DateTime? creationTime = default)
        {
            return TryUpdateMessageAsync(messageId, message, creationTime);
        }

        public Task<bool> IsLevelEnabledAsync(severity severity)
        {
            return messageLogService.IsLevelEnabledAsync(severity);
        }

        private async Task WriteEventAsync(EventDescriptor descriptor, executionMessage executionMessage)
        {
            if (await eventLogService.IsLevelEnabledAsync(executionMessage.severity))
            {
                var logMessage = executionMessage.message;
                // Parameters and errors are appended only to the system event text; the stored
                // message keeps them as separate fields. For example, parameters a=1 and b=2 add a
                // blank line and then "a: 1" and "b: 2" on their own lines.
                if (executionMessage.parameters?.Any() == true)
                {
                    logMessage += "\r\n\r\n";
                    logMessage += string.Join("\r\n", executionMessage.parameters.Select(c => c.name + ": " + c.value));
                }

                if (executionMessage.errors?.Any() == true)
                {
                    logMessage += "\r\n\r\nErrors:\r\n";
                    logMessage += string.Join("\r\n", executionMessage.errors.Select(c => c.code + ": " + c.message));
                }

                eventLogger.WriteEvent(descriptor.Severity, descriptor.EventId, logMessage);
            }
        }

        private async Task<executionMessage> TryCreateMessageAsync(executionMessage executionMessage)
        {
            // Mirroring to the system log happens for every message, whatever the stored message
            // level allows.
            LogMessage(executionMessage);

            if (await messageLogService.IsLevelEnabledAsync(executionMessage.severity))
            {
                try
                {
                    // The creation time is stamped here, just before storing, so messages that are
                    // not stored never get one.
                    executionMessage.createdDateTime = DateTime.UtcNow;
                    return await requestService.Value.CreateAsync<executionMessage>(GraphPath.Messages, executionMessage,
                        ExecutionFlow.ServiceQueue);
                }
                catch(Exception ex)
                {
                    // A failed store is logged at info level and swallowed, so logging never
                    // throws into the job; the caller only sees a null result.
                    log.Info("Failed to create a message", ex);
                }
            }

            return null;
        }

        private async Task<executionMessage> TryUpdateMessageAsync(string messageId, string text, DateTime? creationTime)
        {
            try
            {
                // Only the text, and the creation time when one is given, are sent, so other
                // stored fields are left as they are.
                var message = new executionMessage()
                {
                    message = text
                };

                if(creationTime != null)
                {
                    message.createdDateTime = creationTime.Value;
                }

                return await requestService.Value.UpdateAsync<executionMessage>(GraphPath.Build(GraphPath.Messages, messageId), message, true, ExecutionFlow.ServiceQueue);
            }
            catch (Exception ex)
            {
                log.Info("Failed to update a message", ex);
            }

            return null;
        }

        private executionMessage AllocateMessage(string executionPath, GraphObject? source, GraphObject? host,
            GraphObject? target, string? resourceId, severity severity, objectCategory[]? categories,
            keyValuePair[]? parameters, executionError[]? errors, string message, params object[] args)
        {
            // The execution path supplies the path, the depth and the parent id, which is its last
            // id.
            var path = new ExecutionPath(executionPath);

            message = message.SafeFormat(args);

            var targetId = target?.GetId();

            // The target id is kept only when it parses as a GUID and is then written in its
            // normalised GUID form; any other id becomes null, though the soft link to the target
            // is still stored.
            if (!string.IsNullOrEmpty(targetId) && Guid.TryParse(targetId, out Guid guid))
            {
                targetId = guid.ToString();
            }
            else
            {
                targetId = null;
            }

            var executionMessage = new executionMessage()
            {
                executionPath = path.Path,
                executionDepth = path.Depth,
                parentId = path.LastId?.ToString(),
                message = message,
                severity = severity,
                host = host?.ToSoftLink(),
                parameters = parameters,
                source = source?.ToSoftLink(),
                target = target?.ToSoftLink(),
                targetId = targetId,
                resourceId = resourceId,
                errors = errors,
                categories = categories
            };

            return executionMessage;
        }

        private void LogMessage(executionMessage message)
        {
            // The severity picks which log method mirrors the message text.
            GetLogAction(message.severity)(message.message);
        }

        /// <summary>
        /// Debug goes to Debug, informational and success to Info, warning to Warn, error and the
        /// alert levels above it to Error.
        /// </summary>
        private Action<string> GetLogAction(severity severity)
        {
            switch (severity)
            {
                case severity.debug:
                    return log.Debug;
                case severity.informational:
                case severity.success:
                    return log.Info;
                case severity.warning:
                    return log.Warn;
                default:
                    return log.Error;
            }
        }
    }
}
