namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;

using Attributes = Cyverex.ServiceManager.Schema.Contracts.Attributes;

/// <summary>
/// Represents any database storage.
/// </summary>
public class databaseStorage : managedStorage
{
    /// <summary>
    /// Gets or sets the managing instance.
    /// </summary>
    [Attributes.Computed]
    public string serverInstance
    {
        // Server fields are Computed, filled by the service from the connection rather than by
        // callers.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the managed database version.
    /// </summary>
    [Attributes.Computed]
    public string serverVersion
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the managed database.
    /// </summary>
    [Attributes.Computed]
    public string database
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the managed database location.
    /// </summary>
    [Attributes.Computed]
    public string databasePath
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the connection timeout in milliseconds.
    /// Range: 0 - 1024.
    /// </summary>
    [Range(0, 1024)]
    public int connectionTimeout
    {
        // Range limits the value to 0 through 1024; larger values fail validation.
        get => GetMember<int>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the command timeout in milliseconds.
    /// </summary>
    public int commandTimeout
    {
        // Command and maintenance timeouts have no range attribute, so any int is accepted here.
        get => GetMember<int>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the maintenance lock timeout in milliseconds.
    /// </summary>
    public int maintenanceLockTimeout
    {
        get => GetMember<int>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the maintenance command timeout in milliseconds.
    /// </summary>
    public int maintenanceCommandTimeout
    {
        get => GetMember<int>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the retriable connectivity exceptions.
    /// </summary>
    public storageRetriableError[] retriableErrors
    {
        // Errors listed here are treated as transient connectivity errors and retried.
        get => GetMember<storageRetriableError[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the database tables.
    /// </summary>
    public databaseTableInfo[] tables
    {
        get => GetMember<databaseTableInfo[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the database indexes.
    /// </summary>
    public databaseIndexInfo[] indexes
    {
        get => GetMember<databaseIndexInfo[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the table connection parameters.
    /// </summary>
    public string connectionParameters
    {
        // Extra connection parameters kept as a single string.
        get => GetMember<string>();
        set => SetMember(value);
    }
}
