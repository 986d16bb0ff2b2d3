/*
 * Forwards System.Diagnostics trace messages to a log4net logger at Debug level, and Write and
 * WriteLine are handled the same way.
 */
using log4net;
using System.Diagnostics;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    internal class Log4NetTraceListener : TraceListener
    {
        private readonly ILog _log;

        public Log4NetTraceListener(ILog log)
        {
            this._log = log;
        }

        public override void Write(string? message)
        {
            this._log?.Debug(message);
        }

        public override void WriteLine(string? message)
        {
            this._log?.Debug(message);
        }

        public static void Subscribe(ILog log)
        {

            var listener = new Log4NetTraceListener(log);

            // The check is by exact type, so only the first Subscribe call adds a listener, and
            // later loggers are ignored.
            if (Trace.Listeners.OfType<Object>().FirstOrDefault(a => a.GetType() == typeof(Log4NetTraceListener)) == default)
                Trace.Listeners.Add(listener);
        }
    }
}
