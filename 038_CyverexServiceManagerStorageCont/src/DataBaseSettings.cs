namespace Cyverex.ServiceManager.Storage.Contracts;

/// <summary>
/// Represents the SQL database basic parameters.
/// </summary>
public sealed class DataBaseSettings
{
    /// <summary>
    /// Starts with the property defaults: 240 s commands, 30 s maintenance lock wait, 1800 s
    /// maintenance commands.
    /// </summary>
    public DataBaseSettings()
    {
    }

    /// <summary>
    /// Copy constructor; source must not be null since CopyFrom reads from it directly.
    /// </summary>
    public DataBaseSettings(DataBaseSettings source)
    {
        CopyFrom(source);
    }

    /// <summary>
    /// Gets or sets the command timeout in seconds.
    /// </summary>
    /// <value>The command timeout.</value>
    public int CommandTimeout { get; set; } = 240;

    /// <summary>
    /// Gets or sets the distributed maintenance lock timeout time in seconds.
    /// Controller instances trying to perform maintenance operations
    /// will compete for a distributed lock. The timeout controls
    /// how long the instance shall wait trying to acquire the lock.
    /// 0 means the maintenance will not be executed on this instance.
    /// </summary>
    /// <value>The maintenance lock timeout.</value>
    public int MaintenanceLockTimeout { get; set; } = 30;

    /// <summary>
    /// Gets or sets the maintenance command timeout in seconds.
    /// </summary>
    /// <value>The maintenance command timeout.</value>
    public int MaintenanceCommandTimeout { get; set; } = 1800;

    /// <summary>
    /// Copies every setting; RetryErrors is assigned by reference, so both instances then share the
    /// same array. A new setting must be added here too or copies will silently lose it.
    /// </summary>
    public void CopyFrom(DataBaseSettings source)
    {
        ConnectionString = source.ConnectionString;
        CommandTimeout = source.CommandTimeout;
        MaintenanceLockTimeout = source.MaintenanceLockTimeout;
        MaintenanceCommandTimeout = source.MaintenanceCommandTimeout;
        RetryErrors = source.RetryErrors;
        IsArchive = source.IsArchive;
    }

    /// <summary>
    /// Gets or sets the connection string.
    /// </summary>
    /// <value>The connection string.</value>
    public string ConnectionString { get; set; }

    /// <summary>
    /// Gets or sets the retry parameters for certain errors.
    /// </summary>
    /// <value>The retry parameters.</value>
    public StorageRetryError[] RetryErrors { get; set; }

    /// <summary>
    /// Indicates whether this database is an archive destination.
    /// </summary>
    /// <value><c>true</c> this instance of An archive destination; otherwise, <c>false</c>.</value>
    public bool IsArchive { get; set; }
}
