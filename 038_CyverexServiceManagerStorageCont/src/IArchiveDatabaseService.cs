/*
 * Contract for managing archive databases: startup initialization, refreshing the known archives,
 * choosing the default archive, upgrading one archive and building name prefixes.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;


namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IArchiveDatabaseService
{
    Task InitAsync();
    Task RefreshArchiveDatabasesAsync();
    Task SetDefaultArchiveAsync(archiveDatabase archive);
    Task UpgradeAsync(archiveDatabase archive);
    /// <summary>
    /// Returns the resulting database settings together with a flag telling whether a database was
    /// created.
    /// </summary>
    Task<(DataBaseSettings db, bool created)> InitializeArchiveAsync(archiveDatabase archive, bool createMissingDatabase, string databasePath);
    /// <summary>
    /// When schema is omitted it defaults to null.
    /// </summary>
    string BuildDbPrefix(archiveDatabase database, string schema = default);
    bool CanAccessDatabaseDirectly(archiveDatabase archive);
    Task<jobRecord> RunUpgradeArchiveJobAsync(archiveDatabase archive);
}
