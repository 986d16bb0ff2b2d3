/*
 * Holds one event's log id, severity, resource message, resource id and category as settable
 * internal properties, with no logic.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Logging
{
	class EventDescriptor
	{
		internal EventLogId EventId { get; set; }
		internal severity Severity { get; set; }
		internal string ResourceMessage { get; set; }
		internal string ResourceId { get; set; }
		internal string Category { get; set; }
	}
}
