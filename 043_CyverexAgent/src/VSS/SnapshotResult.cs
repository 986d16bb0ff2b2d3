/*
 * Carries the outcome of a snapshot set: its id and time, snapshot ids keyed by string, writer
 * metadata, and excluded files.
 */
using System;
using System.Collections.Generic;
using Cyverex.Agent.VSS.Native;

namespace Cyverex.Agent.VSS
{
    public struct SnapshotResult
    {
        public Guid SnapshotSetId { get; set; }
        public DateTime DateTime { get; set; }
        public Dictionary<string, Guid> Snapshots { get; set; }
        public IEnumerable<VssWriterMetadata> Writers { get; set; }
        public IEnumerable<VssFileDesc> ExcludedFiles { get; set; }
    }
}
