/*
 * Contract for moving storage to another database. It can check a target from its connection
 * details, initialize its storage, and copy all data or a single table. It can also save the
 * target settings, or run the whole job with flags for owner handling, data copying and restart.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IMigrationService
{
    Task<MigrationCheckResult> CheckAsync(string server, string database, string databasePath, string user,
        string password, string additionalParameters, bool archiveDatabase);

    // only when connection are not frozen
    Task InitStorageAsync(DataBaseSettings settings, bool initTables, bool updateContracts = false,
        bool preserveDbOwner = false, bool reportServiceState = false);

    Task CopyDataAsync(DataBaseSettings target, CancellationToken token = default);

    Task CopyTableAsync(DataBaseSettings target, MigrationItem table, CancellationToken token = default);

    Task SaveSettingsAsync(DataBaseSettings target);

    Task RunJobAsync(string server, string database, string databasePath, string user, string password,
        string additionalParameters, bool ignoreOwner, bool copyData, bool restart);
}
