using System;
using System.Collections.Concurrent;

namespace Cyverex.Graph.PowerShell
{
    /// <summary>
    /// Shares one instance of each property name across the many resources a session reads;
    /// cleared when a connection is made or dropped, as the names then come from another schema.
    /// </summary>
    internal sealed class StringPool
    {
        public static readonly StringPool Default = new StringPool();

        private readonly ConcurrentDictionary<string, string> _strings = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        public string Intern(string value)
        {
            return value == null ? null : _strings.GetOrAdd(value, value);
        }

        public void Clear()
        {
            _strings.Clear();
        }
    }
}
