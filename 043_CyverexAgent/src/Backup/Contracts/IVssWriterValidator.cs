namespace Cyverex.Agent.Backup.Contracts;

using System.Collections.Generic;
using Cyverex.Agent.Backup.Contracts.VSS;

/// <summary>
/// Used after a snapshot to compare snapshot files with the source files.
/// </summary>
public interface IVssWriterValidator
{
    /// <summary>
    /// Compares snapshot to the original
    /// </summary>
    /// <exception cref="FileMissingException"></exception>
    /// <exception cref="SizeMismatchException"></exception>
    void ValidateFiles(IEnumerable<SnapshotFile> files);
}
