/*
 * Holds a plugin manifest as read from JSON: its version, the source it updates from, the check
 * interval in seconds, and the plugins it lists by name.
 */
using System;
using System.Collections.Concurrent;

namespace Cyverex.Plugins.Loader
{
    public class ManifestContent
    {
        public Version Version { get; set; }

        public string Source { get; set; }

        public int Interval { get; set; }

        public ConcurrentDictionary<string, PluginDescription> Plugins { get; set; }

        /// <summary>
        /// Compares only Version, Source and Interval, so two manifests that list different plugins
        /// still count as equal. other must not be null.
        /// </summary>
        public bool Equals(ManifestContent other)
        {
            return Version == other.Version && 
                   Source == other.Source && 
                   Interval == other.Interval;
        }
    }
}
