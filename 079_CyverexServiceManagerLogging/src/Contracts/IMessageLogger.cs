/*
 * Records execution messages tied to an execution path and to source, host and target graph
 * objects, with optional parameters and errors. Two LogMessageAsync overloads take a severity and
 * a message template with arguments; the other two take an EventLogId in place of both. Within
 * each pair the only difference is an added objectCategory array. Every overload returns an
 * executionMessage, and IsLevelEnabledAsync lets callers check a severity before building one.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Logging.Contracts;

public interface IMessageLogger
{

	/// <summary>
	/// Logs an message.
	/// </summary>
	Task<executionMessage> LogMessageAsync(string executionPath, GraphObject source, GraphObject host, GraphObject target, severity severity, keyValuePair[] parameters, executionError[] errors, string message, params object[] messageArgs);

	/// <summary>
	/// Logs an message.
	/// </summary>
	Task<executionMessage> LogMessageAsync(string executionPath, GraphObject source, GraphObject host, GraphObject target, severity severity, objectCategory[] categories, keyValuePair[] parameters, executionError[] errors, string message, params object[] messageArgs);

	/// <summary>
	/// Logs an event.
	/// </summary>
	Task<executionMessage> LogMessageAsync(string executionPath, GraphObject source, GraphObject host, GraphObject target, EventLogId eventId, keyValuePair[] parameters, executionError[] errors, params object[] messageArgs);

	/// <summary>
	/// Logs an event.
	/// </summary>
	Task<executionMessage> LogMessageAsync(string executionPath, GraphObject source, GraphObject host, GraphObject target, EventLogId eventId, objectCategory[] categories, keyValuePair[] parameters, executionError[] errors, params object[] messageArgs);

	/// <summary>
	/// Changes an existing message's text by its id, optionally also setting its creation time.
	/// </summary>
	Task<executionMessage> UpdateMessageAsync(string messageId, string message, System.DateTime? creationTime = null);

	Task<bool> IsLevelEnabledAsync(severity severity);
}
