using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Notes which connected system (extension) each PowerShell session's thread connects to: a session injects it
    /// when it opens (PSGenericSession), and the host sets the extension before it hands out that system's
    /// credentials (CPSHost.GetCredentials).
    /// </summary>
    internal static class Sniffer
    {
        private static readonly ConcurrentDictionary<int, string> _connectingSystems = new ConcurrentDictionary<int, string>();

        [ThreadStatic]
        private static bool _injected;

        /// <summary>Whether this thread's session has the connected-system map set up (Inject ran on it).</summary>
        public static bool ConnectedSystemToShellId
        {
            get { return _injected; }
        }

        /// <summary>Sets up the map for the session opening on this thread, with no system connecting yet.</summary>
        public static void Inject()
        {
            _connectingSystems.TryRemove(Thread.CurrentThread.ManagedThreadId, out _);
            _injected = true;
        }

        /// <summary>Notes the extension whose system this thread's session is about to connect to.</summary>
        public static void SetBeforeConnect(string extId)
        {
            _connectingSystems[Thread.CurrentThread.ManagedThreadId] = extId;
        }
    }
}
