/*
 * Writes one action's messages through the message logger and forwards each stored message to the
 * job context as the action's latest message. The template overloads format with SafeFormat and
 * pass through ReportAsync to SaveMessageAsync. Verification messages get a fixed Verification
 * category, and a message with no target falls back to the default target given at construction.
 * lastMessage is shared by the save and update paths to skip writes whose text repeats the
 * previous message.
 */
#nullable enable
using Cyverex.ServiceManager.Logging.Contracts;
using log4net;
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Jobs
{
    public class ActionMessages : IActionMessages
    {
        /// <summary>
        /// Latest message stored or updated; only its text is compared, to suppress repeats.
        /// </summary>
        private executionMessage? lastMessage;
        private readonly ILog logger;
        private readonly JobContext jobContext;
        private readonly ActionContext actionContext;
        private readonly IRequestService requestService;
        private readonly IMessageLogger messageLogger;
        private readonly GraphObject? defaultTarget;
        private readonly objectCategory[] verifyCategories;

        public ActionMessages(
            ILog logger,
            ActionContext actionContext,
            IMessageLogger messageLogger,
            GraphObject? defaultTarget,
            IRequestService requestService,
            JobContext jobContext)
        {
            this.logger = logger;
            this.jobContext = jobContext;
            this.actionContext = actionContext;
            this.requestService = requestService;
            this.messageLogger = messageLogger;
            this.defaultTarget = defaultTarget;
            // A single Verification=true category that ReportVerificationtAsync attaches to every
            // verification message.
            this.verifyCategories = new[] { new objectCategory { name = "Verification", value = "true" } };
        }
        public Task<executionMessage?> ReportAsync(string messageTemplate, params object[] args) =>
            ReportAsync(messageTemplate.SafeFormat(args), severity.informational);
        public Task<executionMessage?> ReportAsync(GraphObject? target, string messageTemplate, params object[] args) =>
            ReportAsync(messageTemplate.SafeFormat(args), target: target);

        public Task<executionMessage?> ReportErrorAsync(string messageTemplate, params object[] args) =>
            ReportAsync(messageTemplate.SafeFormat(args), severity.error);
        public Task<executionMessage?> ReportErrorAsync(GraphObject? target, string messageTemplate, params object[] args) =>
            ReportAsync(messageTemplate.SafeFormat(args), severity.error, target: target);

        public Task<executionMessage?> ReportWarningAsync(string messageTemplate, params object[] args) =>
            ReportAsync(messageTemplate.SafeFormat(args), severity.warning);
        public Task<executionMessage?> ReportWarningAsync(GraphObject? target, string messageTemplate, params object[] args) =>
            ReportAsync(messageTemplate.SafeFormat(args), severity.warning, target: target);

        /// <summary>
        /// Routes to the three-argument SaveMessageAsync, so the message is saved with force true
        /// and without the categories argument.
        /// </summary>
        public Task<executionMessage?> ReportAsync(
            string message, 
            severity severity = severity.informational,
            objectCategory[]? categories = null,
            GraphObject? target = null) =>
            SaveMessageAsync(message, severity, target: target);

        public Task<executionMessage?> ReportVerificationtAsync(
            string message,
            severity severity,
            GraphObject? target) =>
            SaveMessageAsync(message, severity, verifyCategories, target, true);

        /// <summary>
        /// Looks for any stored message under the action's object path with the given severity,
        /// requesting only its id; for error the filter reads severity eq 'error'. Any exception
        /// yields false.
        /// </summary>
        public async Task<bool> HasSeverityAsync(severity severity)
        {
            try
            {
                var filter = $"{nameof(severity)} eq '{severity}'";
                const string messageSchemaPath = "messages";
                var message = await requestService.SearchFirstAsync(GraphPath.Build(actionContext.ActionRecord.objectPath, messageSchemaPath), new[] { "id" }, new[] { new FilterOption(filter) });
                return message != null;
            }
            catch
            {
                return false;
            }
        }

        public async Task<executionMessage?> CreateMessageAsync(
            string message,
            severity severity,
            objectCategory[]? categories,
            GraphObject? target)
        {
            // A null message logs nothing and returns null, so the callers skip the last-message
            // report.
            if (message is null) return null;
            var msg = await this.messageLogger.LogMessageAsync(
                this.actionContext.FullExecutionPath,
                this.actionContext.ActionRecord,
                null,
                target ?? this.defaultTarget,
                severity,
                categories,
                null,
                null,
                message);
            return msg;
        }

        public Task<executionMessage?> SaveMessageAsync(
            string message,
            severity severity, 
            GraphObject? target) =>
            SaveMessageAsync(message, severity, null, target, true);

        /// <summary>
        /// Rewrites an existing message by id. Its text always goes to the log4net info log first,
        /// but the store is skipped when the text equals lastMessage's.
        /// </summary>
        public async Task<executionMessage?> UpdateMessageAsync(
            string messageId,
            string message,
            DateTime? creationTime = null)
        {
            this.logger.Info(message);

            if (this.lastMessage?.message == message) 
                return null;
            
            var msg = await 
                this.messageLogger.UpdateMessageAsync(messageId, message, creationTime);

            if (msg != null)
            {
                await this.jobContext.ReportLastMessageAsync(this.actionContext.ActionId, msg);
                this.lastMessage = msg;
            }

            return msg;
        }

        internal async Task<executionMessage?> SaveMessageAsync(
            string message, 
            severity severity,
            objectCategory[]? categories,
            GraphObject? target,
            bool force)
        {
            this.logger.Info(message);
            // The repeat check applies only when force is false; every caller in this class passes
            // true.
            if (!force && this.lastMessage?.message == message) 
                return null;

            var msg = await CreateMessageAsync(message, severity, categories, target);

            if (msg != null)
            {
                // The job is told first; if that call throws, lastMessage keeps its previous
                // value.
                await this.jobContext.ReportLastMessageAsync(this.actionContext.ActionId, msg);
                this.lastMessage = msg;
            }

            return msg;
        }

        public Task<bool> IsLevelEnabledAsync(severity severity) => 
            this.messageLogger.IsLevelEnabledAsync(severity);

        /// <summary>
        /// Logs an event by id with parameters and errors. Unlike SaveMessageAsync, it neither
        /// writes to log4net nor updates lastMessage, and it reports the result to the job without
        /// a null check.
        /// </summary>
        public async Task<executionMessage> LogEventAsync(GraphObject? host, GraphObject? target, EventLogId eventId, keyValuePair[]? parameters, executionError[]? errors, params object[] messageArgs)
        {
            var msg = await this.messageLogger.LogMessageAsync(
                this.actionContext.FullExecutionPath,
                this.actionContext.ActionRecord,
                host,
                target ?? this.defaultTarget,
                eventId,
                parameters,
                errors,
                messageArgs);
            await this.jobContext.ReportLastMessageAsync(this.actionContext.ActionId, msg);
            return msg;
        }

    }
}
