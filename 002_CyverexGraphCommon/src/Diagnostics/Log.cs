using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Graph.Common.Diagnostics
{
    public enum LogLevel
    {
        None,
        Error,
        Warn,
        Debug,
        /// <summary>
        /// No level is forced; each cmdlet uses its own.
        /// </summary>
        Disabled
    }

    /// <summary>
    /// A sink for the library's log messages; messages are composite format strings with their arguments.
    /// </summary>
    public interface ILogListener
    {
        string Id { get; }

        bool IsInfoEnabled { get; }

        bool IsWarnEnabled { get; }

        bool IsErrorEnabled { get; }

        void Error(string message, params object[] args);

        void Warn(string message, params object[] args);

        void Info(string message, params object[] args);

        void Debug(string message, params object[] args);
    }

    /// <summary>
    /// The library's log: every message goes to each listener added, once per listener Id.
    /// </summary>
    public static class Log
    {
        private static readonly object _sync = new object();
        private static ILogListener[] _listeners = new ILogListener[0];

        /// <summary>
        /// When set, the detailed debug messages of ExtendedDebug are not written.
        /// </summary>
        public static bool ExtendedLoggingDisabled { get; set; }

        public static bool IsInfoEnabled => _listeners.Any(l => l.IsInfoEnabled);

        public static bool IsWarnEnabled => _listeners.Any(l => l.IsWarnEnabled);

        public static void AddListener(ILogListener listener)
        {
            ExceptionHelper.CheckArgumentNotNull(listener, "listener");
            lock (_sync)
            {
                _listeners = _listeners.Where(l => l.Id != listener.Id).Append(listener).ToArray();
            }
        }

        public static void TraceError(string message, params object[] args)
        {
            foreach (var listener in _listeners.Where(l => l.IsErrorEnabled))
                listener.Error(message, args);
        }

        public static void TraceWarning(string message, params object[] args)
        {
            foreach (var listener in _listeners.Where(l => l.IsWarnEnabled))
                listener.Warn(message, args);
        }

        public static void TraceInformation(string message, params object[] args)
        {
            foreach (var listener in _listeners.Where(l => l.IsInfoEnabled))
                listener.Info(message, args);
        }

        public static void ExtendedDebug(string message, params object[] args)
        {
            if (ExtendedLoggingDisabled)
                return;
            foreach (var listener in _listeners)
                listener.Debug(message, args);
        }
    }
}
