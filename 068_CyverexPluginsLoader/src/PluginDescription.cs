/*
 * Describes one plugin in a manifest: its version, where to download its package, the SHA-256
 * checksum the package must match, which folder inside the archive to unpack and where to put it.
 * It also holds the ETag that lets an unchanged package be skipped.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.Plugins.Loader
{
    public class PluginDescription
    {
        public Version Version { get; set; }

        public string Checksum { get; set; }

        public string Source { get; set; }

        public string PathInSource { get; set; }

        public string TargetPath { get; set; }

        public string Binary { get; set; }

        public Dictionary<string, string> Data { get; set; }

        /// <summary>
        /// Not written to the manifest file. It is set after each download.
        /// </summary>
        [JsonIgnore]
        public string DownloadedPackagePath { get; set; }

        /// <summary>
        /// Not saved. It is worked out again from TargetPath each time a manifest is read.
        /// </summary>
        [JsonIgnore]
        public string ExpandedTargetPath { get; set; }

        public string ETag { get; set; }

        /// <summary>
        /// Data, ETag and the two computed paths are not compared.
        /// </summary>
        public bool Equals(PluginDescription other)
        {
            return Version == other.Version && 
                   Checksum == other.Checksum &&
                   Source == other.Source &&
                   PathInSource == other.PathInSource &&
                   TargetPath == other.TargetPath &&
                   Binary == other.Binary;
        }
    }
}
