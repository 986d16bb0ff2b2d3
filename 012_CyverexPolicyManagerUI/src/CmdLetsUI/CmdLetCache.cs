using System.Collections.Generic;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// The commands the service's extensions offer (their names, modules and parameter sets), read once through
    /// CommunicationMgr.GetCommandsDef and kept until the extensions are loaded again; a failed read is not kept.
    /// </summary>
    public static class CmdLetCache
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<bool, List<ComInfo>> _cache = new Dictionary<bool, List<ComInfo>>();

        public static List<ComInfo> GetAllCmdLets(CommunicationMgr cm, bool getDef, out string error)
        {
            error = string.Empty;
            lock (_lock)
            {
                if (_cache.TryGetValue(getDef, out List<ComInfo> cached))
                {
                    return cached;
                }
                List<ComInfo> commands = cm.GetCommandsDef(getDef, out error);
                if (string.IsNullOrWhiteSpace(error))
                {
                    _cache[getDef] = commands;
                }
                return commands;
            }
        }

        public static void Clear()
        {
            lock (_lock)
            {
                _cache.Clear();
            }
        }
    }
}
