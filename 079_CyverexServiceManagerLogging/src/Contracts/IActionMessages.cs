using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Logging.Contracts;

/// <summary>
/// Central event logger
/// </summary>
public interface IActionMessages
{
	/// <summary>
	/// Checks if the logger has records registered with the specified severity.
	/// </summary>
	/// <param name="severity">Message severity.</param>
	/// <returns> True returned if there are records of the specified severity logged for current execution</returns>
	Task<bool> HasSeverityAsync(severity severity);

	/// <summary>
	/// Checks if the message with a given severity will be logged.
	/// </summary>
	/// <param name="severity">Message severity.</param>
	/// <returns>
	///   <c>true</c> if message with a given severity will be logged; otherwise, <c>false</c>.
	/// </returns>
	Task<bool> IsLevelEnabledAsync(severity severity);

	/// <summary>
	/// Reports a plain message, Info by default, with optional categories and target object.
	/// </summary>
	Task<executionMessage> ReportAsync(string message, severity severity = severity.informational, objectCategory[] categories = default, GraphObject target = null);

	/// <summary>
	/// Template overloads take format arguments; the Error and Warning variants fix the severity.
	/// </summary>
	Task<executionMessage> ReportAsync(string messageTemplate, params object[] args);

	Task<executionMessage> ReportAsync(GraphObject target, string messageTemplate, params object[] args);

	Task<executionMessage> ReportErrorAsync(string messageTemplate, params object[] args);

	Task<executionMessage> ReportErrorAsync(GraphObject target, string messageTemplate, params object[] args);

	Task<executionMessage> ReportWarningAsync(string messageTemplate, params object[] args);

	Task<executionMessage> ReportWarningAsync(GraphObject target, string messageTemplate, params object[] args);

	/// <summary>
	/// Reports a verification result at the given severity, optionally tied to a target.
	/// </summary>
	Task<executionMessage> ReportVerificationtAsync(string message, severity severity, GraphObject target = null);

	/// <summary>
	/// Creating, saving and reporting are separate members, so an implementation may build a
	/// message without storing it.
	/// </summary>
	Task<executionMessage> CreateMessageAsync(string message, severity severity, objectCategory[] categories = default, GraphObject target = null);

	Task<executionMessage> SaveMessageAsync(string message, severity severity, GraphObject target = null);

	/// <summary>
	/// Changes the text of a stored message found by id; the creation time can be replaced.
	/// </summary>
	Task<executionMessage> UpdateMessageAsync(string messageId, string message, System.DateTime? creationTime = null);

	/// <summary>
	/// Logs a numbered event with named parameters and errors; message arguments fill the event's
	/// text.
	/// </summary>
	Task<executionMessage> LogEventAsync(GraphObject host, GraphObject target, EventLogId eventId, keyValuePair[] parameters, executionError[] errors, params object[] messageArgs);

}
