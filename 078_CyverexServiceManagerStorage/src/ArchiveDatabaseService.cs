/*
 * Brings archive databases into step with the stored archive-database records, registers their
 * storage connections and keeps their schema versions current. InitAsync is the startup path: it
 * makes sure a configuration-database record matches the live connection string, registers and
 * upgrades the other databases, detaches any that failed, then runs RefreshArchiveDatabasesAsync.
 * Failures along the way are collected rather than thrown, and DetachArchives clears their
 * attached flag in one batch. The class also builds SQL name prefixes for cross-database queries,
 * switches which archive is the default, creates or migrates a new archive, and can start a system
 * job that upgrades an archive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using log4net;
using Microsoft.Data.SqlClient;

namespace Cyverex.ServiceManager.Storage;

/// <summary>
/// Both connectionFactory and connectionService are the same interface type; this class reads
/// settings through the first and registers storage through the second.
/// </summary>
public class ArchiveDatabaseService(IDatabaseConnectionService connectionFactory,
    IRequestService requestService,
    IDatabaseMetadata databaseMetadata,
    IMigrationService migrationService,
    IDatabaseConnectionService connectionService,
    IJobServices jobServices,
    IArchiveProvider archiveProvider,
    IMessageLogger messageLogger,
    ILog logger) : IArchiveDatabaseService
{
    private readonly ILog _logger = logger;
    private readonly IRequestService _requestService = requestService;
    private readonly IDatabaseConnectionService _connectionFactory = connectionFactory;
    private readonly IDatabaseMetadata _databaseMetadata = databaseMetadata;
    private readonly IMigrationService _migrationService = migrationService;
    private readonly IDatabaseConnectionService _connectionService = connectionService;
    private readonly IJobServices _jobServices = jobServices;
    private readonly IArchiveProvider _archiveProvider = archiveProvider;
    private readonly IMessageLogger _messageLogger = messageLogger;

    public async Task InitAsync()
    {
        _logger.Info("Initializing archive databases");

        // If the search returns null, main is also null below, so databases is replaced with a new
        // list before the loops use it.
        var databases = await _requestService.SearchAllAsync<archiveDatabase>(GraphPath.ArchiveDatabases, null, null, ExecutionFlow.Logic);
        var ssmBuilder = _connectionFactory.GetConnectionInfo().ConnectionBuilder;
        var main = databases?.FirstOrDefault(x => x.databaseType == archiveDatabaseType.configuration);

        // Creating the record from the current connection builder gives a one-item list holding
        // only the configuration database, so both loops that follow find nothing to do on this
        // run.
        if (main == null)
        {
            _logger.Info("Precreating default configuration database");
            databases =
            [
                new()
                {
                    name = ssmBuilder.InitialCatalog, attached=false, builtIn = true,
                        databaseType = archiveDatabaseType.configuration, server = ssmBuilder.DataSource
                }
            ];

            await _requestService.CreateAsync(GraphPath.ArchiveDatabases, databases[0], ExecutionFlow.Data);
        }
        else if (string.Compare(main.name, ssmBuilder.InitialCatalog, true) != 0
            || string.Compare(main.server, ssmBuilder.DataSource, true) != 0)
        {
            _logger.Info("Default configuration database was changed recently. updating");

            var patch = new GraphObject();
            patch.Set(nameof(main.name), ssmBuilder.InitialCatalog);
            patch.Set(nameof(main.server), ssmBuilder.DataSource);
            await _requestService.UpdateAsync(GraphPath.Build(GraphPath.ArchiveDatabases, main.id), patch, true);
        }

        var failed = new List<archiveDatabase>();
        // Every non-configuration record is registered, whatever its attached flag, so both
        // archive and read-only archive types are included; each failure is logged and also
        // reported through the message logger.
        foreach (var archive in databases.Where(x => x.databaseType != archiveDatabaseType.configuration))
        {
            try
            {
                await RegisterDatabaseAsync(archive);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed registering database storage {archive.id}", ex);
                failed.Add(archive);
                await _messageLogger.LogMessageAsync(null, null, null, null, severity.error, null, ErrorExtension.ToExecutionErrors(ex), Errors.Archive_CannotRegister, archive.name, ex.Message);
            }
        }

        // Only the writable archive type is upgraded here. A database that failed registration may
        // fail again here and be added to failed twice, which DetachArchives tolerates because it
        // removes duplicate ids.
        foreach (var archive in databases.Where(x => x.databaseType == archiveDatabaseType.archive))
        {
            try
            {
                await UpgradeDatabase(archive);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed upgrading database {archive.id}", ex);
                failed.Add(archive);
            }
        }

        await DetachArchives(failed);
        await RefreshArchiveDatabasesAsync();
    }

    /// <summary>
    /// Throws NotFoundException when the check reports the database is missing; otherwise it
    /// registers the returned settings under the archive's target name so later lookups by that
    /// name find a connection string.
    /// </summary>
    private async Task RegisterDatabaseAsync(archiveDatabase archive)
    {
        var stats = await _migrationService.CheckAsync(archive.server, archive.name, null, archive.user, archive.password,
            archive.additionalParameters, true);

        if (!stats.DatabaseExists)
        {
            throw new NotFoundException(StringExtension.SafeFormat(Errors.Archive_DatabaseNotExists, archive.name, archive.server));
        }

        var settings = stats.Settings;

        _connectionService.RegisterStorage(archive.GetDatabaseTargetName(), settings);

        _logger.Debug($"Registered storage  for archive database '{archive.id}'");
    }

    /// <summary>
    /// Version and owner are read fresh from the stored record and copied onto the passed object
    /// before comparing, because the caller's copy may be stale.
    /// </summary>
    private async Task UpgradeDatabase(archiveDatabase archive)
    {
        var currentVersion = _databaseMetadata.SchemaVersion;

        var dbVersion = await _requestService.GetAsync<archiveDatabase>(GraphPath.Build(GraphPath.ArchiveDatabases, archive.id),
            ["databaseVersion", "owner"], null, ExecutionFlow.Default);

        archive.databaseVersion = dbVersion.databaseVersion;
        archive.owner = dbVersion.owner;

        if (archive.databaseVersion != currentVersion)
        {
            // A database owned by another server is left at its old version, and the method
            // returns early, skipping the up-to-date log line.
            if (archive.IsMyDatabase())
            {
                _logger.Info($"Try upgrading own archive database '{archive.id}'. Version {archive.databaseVersion} -> {currentVersion}");
                await UpgradeAsync(archive);
            }
            else
            {
                _logger.Warn($"The archive database {archive.id} is not owned by this server and won't be upgraded");
                return;
            }
        }

        _logger.Debug($"Archive database '{archive.id}' version is up to date");
    }

    /// <summary>
    /// Only attached records are processed. A record is registered only when no connection string
    /// is known yet under its target name, so calling this repeatedly does not register again.
    /// </summary>
    public async Task RefreshArchiveDatabasesAsync()
    {
        _logger.Info("Refreshing archive databases");

        var databases = await _requestService.SearchAllAsync<archiveDatabase>(GraphPath.ArchiveDatabases);

        var attachedDatabases = databases.Where(x => x.attached).ToArray();

        var failed = new List<archiveDatabase>();

        foreach (var db in attachedDatabases)
        {
            if (_connectionFactory.GetSettings(db.GetDatabaseTargetName())?.ConnectionString == null)
            {
                try
                {
                    await RegisterDatabaseAsync(db);
                }
                catch
                {
                    failed.Add(db);
                }
            }
        }

        // The archive provider is given every attached record and returns those it could not add;
        // these join the registration failures so both kinds are detached together.
        failed.AddRange(await _archiveProvider.AddArchivesAsync(attachedDatabases));

        await DetachArchives(failed);

        _logger.Info("Databases refreshed successfully");
    }

    /// <summary>
    /// Does nothing for an empty sequence. One patch object that sets attached to false is reused
    /// for every distinct id, and all updates run concurrently.
    /// </summary>
    private async Task DetachArchives(IEnumerable<archiveDatabase> archives)
    {
        if (archives.Any())
        {
            var archivesToDetach = archives.Select(x => x.id).Distinct();
            var patch = new GraphObject();
            patch.Set(nameof(archiveDatabase.attached), false);

            await Task.WhenAll(archivesToDetach.Select(x => _requestService.UpdateAsync(GraphPath.Build(GraphPath.ArchiveDatabases, x),
                patch, true)));
        }
    }

    /// <summary>
    /// True when the archive has no server or names the same server instance as the current
    /// database (ignoring case), and it is not an Azure database.
    /// </summary>
    public bool CanAccessDatabaseDirectly(archiveDatabase archive)
    {
        return (string.IsNullOrEmpty(archive.server) || string.Compare(archive.server, _databaseMetadata.ServerInstance, true) == 0) && !archive.isAzure;
    }

    /// <summary>
    /// Returns a prefix to put before object names. For the configuration database, or one named
    /// like the current database, no database part is needed: null without a schema, "[dbo]." with
    /// schema "dbo". Otherwise, archive "Arch1" gives "[Arch1].." without a schema and
    /// "[Arch1].[dbo]." with one.
    /// </summary>
    public string BuildDbPrefix(archiveDatabase database, string schema = null)
    {
        var databaseName = database.name;
        if (database.databaseType == archiveDatabaseType.configuration || string.Compare(databaseName, _databaseMetadata.DatabaseName, true) == 0)
        {
            if (schema == null)
            {
                return null;
            }

            return $"[{QuoteName(schema)}].";
        }

        if (schema == null)
        {
            return $"[{QuoteName(databaseName)}]..";
        }

        return $"[{QuoteName(databaseName)}].[{QuoteName(schema)}].";
    }

    /// <summary>
    /// Doubles each closing bracket so the name stays inside its brackets, e.g. "a]b" becomes
    /// "a]]b"; null stays null.
    /// </summary>
    private static string QuoteName(string name)
    {
        return name?.Replace("]", "]]");
    }

    public async Task SetDefaultArchiveAsync(archiveDatabase archive)
    {
        _logger.Info($"Changing default archive to {archive.id}");

        // Finds every other record of archive type; single quotes in the id are doubled so the id
        // stays a valid string literal in the filter.
        var previousArchives = await _requestService.SearchAllAsync(GraphPath.ArchiveDatabases, ["id"], [
                new FilterOption($"{nameof(archiveDatabase.databaseType)} eq '{archiveDatabaseType.archive}' and id ne '{archive.id?.Replace("'", "''")}'") ],
                ExecutionFlow.Logic);

        var patch = new GraphObject();
        patch.Set(nameof(archiveDatabase.databaseType), archiveDatabaseType.archive);

        // The new default is promoted before the others are demoted, and the demotion step is
        // skipped when no other archive was found.
        await _requestService.UpdateAsync(GraphPath.Build(GraphPath.ArchiveDatabases, archive.id), patch, true);

        if (previousArchives.Any())
        {
            var patchClear = new GraphObject();
            patchClear.Set(nameof(archiveDatabase.databaseType), archiveDatabaseType.readOnlyArchive);

            await Task.WhenAll(previousArchives.Select(x =>
                _requestService.UpdateAsync(GraphPath.Build(GraphPath.ArchiveDatabases, x.GetId()), patchClear, true)));
        }

        _logger.Info($"Default archive updated to {archive.id}");
    }

    /// <summary>
    /// Returns the storage settings and whether the database had to be created. Passing false for
    /// createMissingDatabase clears databasePath, so the check is given no path for a new database.
    /// </summary>
    public async Task<(DataBaseSettings db, bool created)> InitializeArchiveAsync(archiveDatabase archive, bool createMissingDatabase,
        string databasePath)
    {
        _logger.Info($"Registering new archive database '{archive.id}'");

        if (!createMissingDatabase)
        {
            databasePath = null;
        }

        var stats = await _migrationService.CheckAsync(archive.server, archive.name, databasePath, archive.user, archive.password,
            archive.additionalParameters, true);

        var settings = stats.Settings;
        // isAzure is taken from this first check and is not refreshed by the LocalDB re-check
        // below.
        archive.isAzure = stats.ServerInfo.IsAzure;

        var newDatabaseCreated = true;

        if (stats.DatabaseExists)
        {
            newDatabaseCreated = false;

            // An existing database owned by another server is returned as is, without running
            // storage initialization on it; one with no owner, or owned by this server, goes on to
            // initialization.
            if (stats.Owner != null && !stats.Owner.IsMyDatabase())
            {
                _logger.Info($"Archive database '{archive.id}' is not owned by this server, take as is. Owner = '{stats.Owner}'");
                return (settings, newDatabaseCreated);
            }
        }
        else
        {
            if (!createMissingDatabase)
            {
                throw new Exception(Errors.Archive_DatabaseIsMissing);
            }

            // When no path was given and the server reports LocalDB, the check is repeated with a
            // fixed default folder path, and the settings from that second check are used.
            if (string.IsNullOrEmpty(databasePath) && stats.ServerInfo.IsLocalDB == 1)
            {
                stats = await _migrationService.CheckAsync(archive.server, archive.name, @"%programdata%\Cyverex Software\Guardian\database", archive.user, archive.password,
                    archive.additionalParameters, true);
                settings = stats.Settings;
            }
        }

        // Runs for every database that reaches this point, whether it was just created or already
        // existed and is owned here.
        await _migrationService.InitStorageAsync(settings, true);

        _logger.Info($"Archive database '{archive.id}' successfully initialized");

        return (settings, newDatabaseCreated);
    }

    /// <summary>
    /// Upgrades by running the same check and storage initialization as a new archive, with no
    /// database path. archive.databaseVersion is not changed here, so both log lines show the
    /// version read before the upgrade.
    /// </summary>
    public async Task UpgradeAsync(archiveDatabase archive)
    {
        _logger.Info($"Upgrading archive database '{archive.id}'. Version {archive.databaseVersion}");

        var stats = await _migrationService.CheckAsync(archive.server, archive.name, null, archive.user, archive.password,
            archive.additionalParameters, true);

        var settings = stats.Settings;

        await _migrationService.InitStorageAsync(settings, true);

        _logger.Info($"Upgraded archive database '{archive.id}'. Version {archive.databaseVersion}");
    }

    /// <summary>
    /// Builds the system job definition with a fixed template id and one critical, mandatory
    /// action, then creates it or updates it subject to a version check.
    /// </summary>
    private Task<job> CreateUpgradeArchiveJobAsync()
    {
        var job = new archiveUpgradeJob
        {
            templateId = "326f8c4a-deb2-4096-ab51-cec2a8a39ff0",
            name = Messages.Archive_UpgradeJobName,
            actions = new archiveUpgradeActionConfig[]
            {
                new()
                {
                    name = Messages.Archive_UpgradeActionName,
                    critical = true,
                    mandatory = true,
                    version = 0
                }
            }
        };

        return _jobServices.CreateOrUpdateSystemJobAsync(job, UpdateBehaviour.VersionCheck, false, false);
    }

    /// <summary>
    /// Makes sure the upgrade job exists first, because its id is needed to start it. The target
    /// archive is passed as a soft link in the action's parameters, and the instance name is built
    /// from the archive name.
    /// </summary>
    public async Task<jobRecord> RunUpgradeArchiveJobAsync(archiveDatabase archive)
    {
        var job = await CreateUpgradeArchiveJobAsync();

        var jobParameters = new ruleParameters();

        jobParameters.SetFullActionValue<archiveUpgradeActionConfig>(a => a.archive, archive.ToSoftLink());

        var jobRecord = await _jobServices.StartSystemJobAsync(job.id, string.Format(Messages.Archive_UpgradeJobInstanceName, archive.name),false, jobParameters, true);

        return jobRecord;
    }
}
