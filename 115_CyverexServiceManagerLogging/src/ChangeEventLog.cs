/*
 * Binds the shared event log behaviour to the "Guardian Change Audit" source, with the target log
 * name read from the resource messages.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Resources;

using log4net;

namespace Cyverex.ServiceManager.Logging
{
    public class ChangeEventLog : EventLogBase, IChangeEventLog
	{
		protected override string SourceName { get => "Guardian Change Audit"; }

		protected override string LogName { get => Messages.Config_ChangeAuditEventLoggingName; }

		public ChangeEventLog(ILog log) : base(log)
		{
		}

	}
}
