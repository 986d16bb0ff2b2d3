/*
 * Records one directory partition's schema load outcome; the load counts as successful exactly
 * when no failure is stored.
 */
using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Schema
{
    internal class SchemaLoadStatus
    {
        internal AdDomain Partition { get; set; }
        internal Exception Failure { get; set; }
        internal string ForestName => Partition?.ForestName ?? string.Empty;
        internal bool Loaded => Failure == null;
    }
}
