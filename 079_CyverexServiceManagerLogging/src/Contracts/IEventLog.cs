/*
 * Writes severity-tagged message templates with arguments to an event log, optionally under an
 * EventLogId, and exposes the log's size and retention as settable properties.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;

namespace Cyverex.ServiceManager.Logging.Contracts;

public interface IEventLog
{
	long Size { get; set; }

	eventLogRetention Retention { get; set; }

	void WriteEvent(severity severity, string message, params object[] args);

	void WriteEvent(severity severity, EventLogId eventId, string message, params object[] args);
}
