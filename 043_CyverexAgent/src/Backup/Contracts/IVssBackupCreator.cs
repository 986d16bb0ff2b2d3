namespace Cyverex.Agent.Backup.Contracts;

using System;
using Cyverex.Agent.Backup.Metadata;
using Cyverex.Agent.ForestRecovery.Common.Contracts;

/// <summary>
/// Native Windows VSS Backup Creator
/// </summary>
public interface IVssBackupCreator : IDisposable
{
    /// <summary>
    /// Starts and makes backup from PS workflow
    /// </summary>
    BackupMetadata Make(IOperationContext context, CancellationToken cancellationToken, string backupPath, string adminUserName, string adminUserPassword, string passphrase, params Guid[] writers);
    /// <summary>
    /// Checks if all writers are in stable state.
    /// </summary>
    bool CheckWriters(Guid[] writers);
}
