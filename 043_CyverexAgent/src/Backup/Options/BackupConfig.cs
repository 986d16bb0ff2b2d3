namespace Cyverex.Agent.Backup.Options;

/// <summary>
/// Settings bound through IOptions&lt;BackupConfig&gt;. Properties without an initializer default
/// to zero or null until configuration sets them.
/// </summary>
public class BackupConfig
{
    /// <summary>
    /// Maximum vhdx file size in megabytes
    /// 1TB = 1024*1024 MB = 1048576
    /// </summary>
    public ulong MaxVhdxSizeMb { get; set; } = 1_048_576;

    /// <summary>
    /// Minimum vhdx free space size in megabytes
    /// </summary>
    public ulong MinVhdxFreeSpaceMb { get; set; } = 16;

    /// <summary>
    /// Minimum vhdx size ratio
    /// </summary>
    public uint MinVhdxFreeSpaceRatio { get; set; } = 20;

    /// <summary>
    /// VSS Writers requested to be successfully ready (not in aborted or any other state) for at least this time span. Such timeout helps to eliminate false positive cases when a requested VSS writer is late to start and becomes ready shortly
    /// </summary>
    public int VssWritersReadynessTimeout { get; set; } = 1200;

    /// <summary>
    /// Number of attempts to wait for writers readiness if at least on writer is not ready
    /// </summary>
    public int VssWritersReadynessAttempts { get; set; } = 20;

    /// <summary>
    /// Filter criteria for VSS Writers
    /// </summary>
    public string[] VssWriters { get; set; }

    /// <summary>
    /// WMI polling timeout
    /// </summary>
    public int WmiPollingTimeout { get; set; }

    /// <summary>
    /// WMI polling retry attempts
    /// </summary>
    public int WmiRetryCount { get; set; }

    /// <summary>
    /// VSS VssRertyable error polling timeout
    /// </summary>
    public int VssRertyableErrorPollingTimeout { get; set; }

    /// <summary>
    /// VSS VssRertyable error polling attempts
    /// </summary>
    public int VssRertyableErrorAttempts { get; set; }

    /// <summary>
    /// How many times the backup free space required vs to network
    /// </summary>
    public int NetworkStorageFreeSpaceRatio { get; set; } = 2;

    /// <summary>
    /// How many times the backup free space required vs to local
    /// </summary>
    public int LocalStorageFreeSpaceRatio { get; set; } = 2;

    /// <summary>
    /// Waiting for ADWS service to be ready timeout in seconds
    /// </summary>
    public int WaitADWSTimeout { get; set; }
}
