/*
 * Adapts an NLog Logger to ILogListener: each level method passes the message template and
 * arguments straight to the same-named Logger method, the enabled flags mirror the Logger's, and
 * Id is the Logger's name.
 */
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using NLog;

namespace Cyverex.Graph.PowerShell.Diagnostics
{
	internal sealed class NLogListener : ILogListener
	{
		private readonly Logger _logger;

		internal NLogListener(Logger logger)
		{
			ExceptionHelper.CheckArgumentNotNull(logger, "logger");

			_logger = logger;
		}

		public string Id => _logger.Name;

		public void Error(string message, params object[] args)
		{
			_logger.Error(message, args);
		}

		public void Info(string message, params object[] args)
		{
			_logger.Info(message, args);
		}

		public void Warn(string message, params object[] args)
		{
			_logger.Warn(message, args);
		}

		public void Debug(string message, params object[] args)
		{
			_logger.Debug(message, args);
		}

		public bool IsInfoEnabled => _logger.IsInfoEnabled;

		public bool IsWarnEnabled => _logger.IsWarnEnabled;

		public bool IsErrorEnabled => _logger.IsErrorEnabled;
	}
}
