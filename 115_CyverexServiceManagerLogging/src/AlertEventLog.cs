/*
 * Binds the shared event log behaviour to the "Guardian Alert" source, with the target log name
 * read from the resource messages.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Resources;

using log4net;

namespace Cyverex.ServiceManager.Logging
{
    public class AlertEventLog: EventLogBase, IAlertEventLog
    {
        protected override string SourceName { get => "Guardian Alert"; }

        protected override string LogName { get => Messages.Config_AlertEventLoggingName; }

        public AlertEventLog(ILog log): base(log)
        {
        }
    }
}
