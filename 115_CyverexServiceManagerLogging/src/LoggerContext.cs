/*
 * Sets the log4net logical-thread context property ctxname to the given name.
 */
using log4net;
using Cyverex.ServiceManager.Logging.Contracts;

namespace Cyverex.ServiceManager.Logging
{
    public class LoggerContext : ILoggerContext
    {
        public void SetName(string name)
        {
            LogicalThreadContext.Properties["ctxname"] = name;
        }
    }
}
