/*
 * Contract that exposes facts about the connected database. These cover identity and server kind
 * flags, schema versions, size and space usage, ownership, installation data and the Global
 * metadata record.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDatabaseMetadata
{
    Task InitAsync();
    string AppName { get; }
    string ServerInstance { get; }
    string DatabaseName { get; }
    DatabaseServerInfo ServerInfo { get; }
    bool IsAzure { get; }
    bool IsLocalDB { get; }
    bool IsArchive { get; }
    int SchemaVersion { get; }
    /// <summary>
    /// StartupSchemaVersion is kept apart from SchemaVersion, so the value held at startup can
    /// differ from the current one.
    /// </summary>
    int StartupSchemaVersion { get; }

    int GetDatabaseVersion();
    int GetUIVersion();
    Task<DatabaseSize> GetDatabaseSizeAsync(string storage = default);
    Task<azureDatabaseTier> GetAzureTierAsync();
    Task<long> GetMaxDatabaseSizeAsync();
    Task<double> GetUsedSpacePercentageAsync();
    Task<double> GetAllocatedSpacePercentageAsync();
    string GetDatabaseOwner();
    string GetInstallationId();
    DateTime GetInstallationDateTime();
    /// <summary>
    /// The return type is nullable, so callers must handle the case where no last upgrade time
    /// exists.
    /// </summary>
    DateTime? GetLastUpgradeDateTime();
    Task UpdateAsync();
    Task CheckOwnerAsync();
    /// <summary>
    /// Read metadata information from <seealso cref="TableName.Global"/>.
    /// </summary>
    /// <param name="targetStorage">Storage name.</param>
    /// <returns>The <seealso cref="GlobalRecord"/> instance.</returns>
    Task<GlobalRecord> ReadMetadataRecordAsync(string targetStorage = default);
}
