using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service.Contracts
{
    public interface IActionMessages
    {
        /// <summary>
        /// Determines whether any report messages was reported with the provided severity.
        /// </summary>
        /// <param name="severity">The severity to check.</param>
        /// <returns><c>True</c> in any report messages was reported with the provided severity; otherwise, <c>False</c>.</returns>
        Task<bool> HasSeverityAsync(severity severity);

        /// <summary>
        /// Reports the specified message. All messages reported are saved.
        /// </summary>
        /// <param name="message">The message to be saved.</param>
        /// <param name="severity">The severity of the message.</param>
        /// <param name="categories">The categories of the message.</param>
        /// <param name="target">The affected object.</param>
        /// <returns>A task that represents the action.</returns>
        Task ReportAsync(string message, severity severity = severity.Informational, objectCategory[] categories = null,
            GraphObject target = null);

        /// <summary>
        /// Reports a message of severity Informational.  All messages reported are saved.
        /// </summary>
        /// <returns>A task that represents the action.</returns>
        Task ReportAsync(string messageTemplate, params object[] args);

        /// <summary>
        /// Reports a message of severity Informational.  All messages reported are saved.
        /// </summary>
        /// <param name="target">The affected object by the policy.</param>
        /// <returns>A task that represents the action.</returns>
        Task ReportAsync(GraphObject target, string messageTemplate, params object[] args);

        /// <summary>
        /// Reports a message of severity Error.  All messages reported are saved. This method doesn't fail your action.
        /// </summary>
        /// <returns>A task that represents the action.</returns>
        Task ReportErrorAsync(string messageTemplate, params object[] args);

        /// <summary>
        /// Reports a message of severity Error.  All messages reported are saved. This method doesn't fail your action.
        /// </summary>
        /// <param name="target">The affected object by the policy.</param>
        /// <returns>A task that represents the action.</returns>
        Task ReportErrorAsync(GraphObject target, string messageTemplate, params object[] args);

        /// <summary>
        /// Reports a message of severity Warning.  All messages reported are saved. This method doesn't fail your action.
        /// </summary>
        /// <returns>A task that represents the action.</returns>
        Task ReportWarningAsync(string messageTemplate, params object[] args);

        /// <summary>
        /// Reports a message of severity Warning.  All messages reported are saved. This method doesn't fail your action.
        /// </summary>
        /// <param name="target">The affected object by the policy.</param>
        /// <returns>A task that represents the action.</returns>
        Task ReportWarningAsync(GraphObject target, string messageTemplate, params object[] args);

        /// <summary>
        /// Reports the specified message, but doesn't save it in the Database. The engine saves all messages at the end of the execution.
        /// </summary>
        /// <param name="message">The message to be saved.</param>
        /// <param name="severity">The severity of the message.</param>
        /// <param name="target">The affected object by the policy.</param>
        /// <returns>A task that represents the action.</returns>
        Task<executionMessage> ReportVerificationtAsync(string message, severity severity, GraphObject target = null);

        /// <summary>
        /// Creates the specified message but doesn't save it in the Database. The engine saves all messages at the end of the execution.
        /// </summary>
        /// <param name="message">The message to be saved.</param>
        /// <param name="severity">The severity of the message.</param>
        /// <param name="categories">The categories of the message.</param>
        /// <param name="target">The affected object by the policy.</param>
        /// <returns>A task that represents the action.</returns>
        Task<executionMessage> CreateMessageAsync(string message, severity severity, objectCategory[] categories = null,
            GraphObject target = null);

        /// <summary>
        /// Force a save context operation. This operation will execute immediately, and save messages to the database.
        /// </summary>
        /// <param name="message">The message to be saved.</param>
        /// <param name="severity">The severity of the message.</param>
        /// <param name="target">The affected object.</param>
        /// <returns>A task that represents the action.</returns>
        Task SaveMessageAsync(string message, severity severity, GraphObject target = null);

        /// <summary>
        /// Reports a log message. All messages reported are saved because of this is a log message.
        /// </summary>
        /// <param name="host">The affected host object.</param>
        /// <param name="target">The affected target object.</param>
        /// <param name="eventId">The event identifier.</param>
        /// <param name="parameters">The parameters collection to be logged.</param>
        /// <param name="errors">(Optional) The errors collection to be logged.</param>
        /// <param name="messageArgs">(Optional) The arguments to use in the message template.</param>
        /// <returns>A task that represents the action.</returns>
        Task<executionMessage> LogMessageAsync(GraphObject host, GraphObject target, EventLogId eventId,
            keyValuePair[] parameters, executionError[] errors, params object[] messageArgs);
    }
}
