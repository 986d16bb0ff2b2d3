/*
 * Sends each message both to log4net and to the console. On the console, Info prints in green,
 * Warn in yellow and Error in red, and an exception, when given, prints on its own line after the
 * message.
 */
using log4net;
using Cyverex.ServiceManager.Logging.Contracts;

namespace Cyverex.ServiceManager.Logging
{
    public class ConsoleLog : IConsoleLog
    {
        private readonly ILog log;

        public ConsoleLog(ILog log)
		{
            this.log = log;
		}

        public void Info(object message)
		{
            this.log.Info(message);
            this.WriteLine(message, ConsoleColor.Green);
		}

		public void Warn(object message, Exception exception = null)
		{
            this.log.Warn(message, exception);
            this.WriteLine(message, ConsoleColor.Yellow, exception);
        }

        public void Error(object message, Exception exception = null)
        {
            this.log.Error(message, exception);
            this.WriteLine(message, ConsoleColor.Red, exception);
        }

        private void WriteLine(object message, ConsoleColor color, Exception exception = null)
		{
            Console.ForegroundColor = color;
            Console.WriteLine(message);
            if (exception != null)
            {
                Console.WriteLine(exception);
            }
            // Restores the default colours so that later console output, from this class or
            // elsewhere, is not left tinted.
            Console.ResetColor();
        }
    }
}
