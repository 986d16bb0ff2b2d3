/*
 * Binds the shared event log behaviour to the "Guardian Service" source and a fixed log name.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Resources;

using log4net;

namespace Cyverex.ServiceManager.Logging
{
    public class EventLog : EventLogBase
    {
		protected override string SourceName { get => "Guardian Service"; }

		protected override string LogName { get => "Daltator Guardian Service"; }

		public EventLog(ILog log): base(log)
        {
        }
    }
}
