/*
 * Reads and maintains the one-row Global table that records schema version, UI version,
 * installation id, installation and upgrade times, and owner machine. InitAsync must run first. It
 * creates and seeds the table if absent, names the connection from the installation id, and
 * refuses to start when the stored schema is newer than the code. It can also check and replace
 * the owner. The other members read that row on demand and cache the server info and installation
 * id. They also report database size and the share of the size limit in use, falling back to a
 * second query or to zero when a query fails.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts;
using log4net;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.Models;

namespace Cyverex.ServiceManager.Storage;

/// <summary>
/// Database metadata extracted from Global table
/// </summary>
public class DatabaseMetadata : IDatabaseMetadata
{
    private const string GlobalTableName = "Global";

    private readonly IOptions<DeploySettings> deploySettings;
    private readonly IDatabaseConnectionService connectionService;
    private readonly IServerInformationService serverInformationService;
    private readonly IDatabaseCommands commands;
    private readonly ILog logger;

    /// <summary>
    /// Lazily filled caches. installationDateTime stays null, and is read again on the next call,
    /// while the Global row is missing.
    /// </summary>
    private DateTime? installationDateTime;
    private string installationId;
    private DatabaseServerInfo serverInfo = null;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="commands">Database commands service</param>
    /// <param name="deploySettings">Deployment settings</param>
    /// <param name="connectionService">Database connection service</param>
    /// <param name="serverInformationService">Database server information service</param>
    /// <param name="logger">Logging service</param>
    public DatabaseMetadata(
        IDatabaseCommands commands,
        IOptions<DeploySettings> deploySettings,
        IDatabaseConnectionService connectionService,
        IServerInformationService serverInformationService,
        ILog logger)
    {
        this.deploySettings = deploySettings;
        this.logger = logger;

        this.commands = commands;
        this.connectionService = connectionService;
        this.serverInformationService = serverInformationService;
    }

    #region Public Methods

    /// <inheritdoc/>
    public async Task InitAsync()
    {
        // The table must exist and be seeded before the version and installation id are read
        // below.
        await InitializeGlobalTableAsync();
        connectionService.SetAppName(AppName);

        StartupSchemaVersion = GetDatabaseVersion();
        if (StartupSchemaVersion != SchemaVersion)
        {
            // A stored version higher than the code's version stops startup. A lower one is only
            // logged as a warning here.
            if (StartupSchemaVersion > SchemaVersion)
            {
                throw new NotSupportedException(string.Format(
                    Resources.Errors.Storage_SqlSchemaVersionNewer,
                    DatabaseName,
                    StartupSchemaVersion,
                    SchemaVersion));
            }
            else
            {
                logger.Warn($"Database version: {StartupSchemaVersion} Current version: {SchemaVersion}");
            }
        }
        else
        {
            logger.Info($"Database version: {StartupSchemaVersion}");
        }

        if (deploySettings.Value.ReplaceDBOwner)
        {
            // UpdateOwnerAsync runs CheckOwnerAsync first, so a mismatched owner throws before the
            // owner is overwritten.
            await UpdateOwnerAsync();
        }
    }

    /// <inheritdoc/>
    public DatabaseServerInfo ServerInfo
    {
        get
        {
            if (serverInfo is null)
            {
                // The first access opens a connection and stores the result. A null result is
                // fetched again on the next access.
                using var conn = connectionService.Open();
                serverInfo = serverInformationService.GetServerInfo(conn);
            }

            return serverInfo;
        }
    }

    /// <inheritdoc/>
    public async Task<azureDatabaseTier> GetAzureTierAsync()
    {
        // Non-Azure servers return null without opening any connection. Any failure in the lookup
        // is logged and also yields null.
        if (IsAzure)
        {
            try
            {
                using var connection = await connectionService.OpenAsync();
                using var masterConnection = await connectionService.OpenMasterAsync();
                return await serverInformationService.GetAzureTierAsync(connection, masterConnection);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get Azure DB tier", ex);
            }
        }

        return null;
    }

    /// <inheritdoc/>
    public bool IsAzure => ServerInfo?.IsAzure ?? false;

    /// <inheritdoc/>
    public bool IsLocalDB => ServerInfo?.IsLocalDB == 1;

    /// <inheritdoc/>
    public bool IsArchive => connectionService.GetSettings()?.IsArchive ?? false;

    /// <inheritdoc/>
    public string ServerInstance => connectionService.CreateBuilder().DataSource;

    /// <inheritdoc/>
    public string DatabaseName => connectionService.CreateBuilder().InitialCatalog;

    /// <inheritdoc/>
    public string AppName => "Guardian" + GetInstallationId();

    /// <inheritdoc/>
    public int SchemaVersion => Models.SchemaVersion.Current.Major;

    /// <inheritdoc/>
    public int StartupSchemaVersion { get; private set; }

    /// <inheritdoc/>
    public DateTime GetInstallationDateTime()
    {
        if (!installationDateTime.HasValue)
        {
            // When no Global row exists, this returns DateTime's default value rather than
            // throwing.
            installationDateTime = ReadRecord()?.InstallationDateTime;
        }

        return installationDateTime.GetValueOrDefault();
    }

    /// <inheritdoc/>
    public async Task<DatabaseSize> GetDatabaseSizeAsync(string storage = null)
    {
        var query = commands.CreateQueryRequest();
        // Sizes are counted in 8 KB pages, so multiplying by 8192 gives bytes. There is one result
        // row per file type (ROWS and LOG).
        const string sql = "SELECT CAST(SUM(size) as bigint) *8192 as Allocated, " +
            "CAST(SUM(FILEPROPERTY(name, 'SpaceUsed')) as bigint) * 8192 AS Used, " +
            "type_desc as Type FROM sys.database_files WHERE type_desc = 'ROWS' or type_desc = 'LOG' GROUP BY type_desc";
        try
        {
            return Translate(
                await query.QueryAsync<DatabaseFileSize>(
                new Query(
                    sql,
                    "Database size"),
                storage));
        }
        catch (Exception ex)
        {
            // This first attempt only logs its failure, then control falls through to the
            // sys.master_files query.
            logger.Warn("Failed to retrieve DB size for storage " + storage + ": " + ex.Message);
        }

        try
        {
            // Single quotes in the database name are doubled so the name stays inside the SQL
            // string literal.
            string sql2 = "SELECT SUM(CAST(size as BIGINT)*8192) as Allocated, " +
                "CAST(SUM(FILEPROPERTY(name, 'SpaceUsed')) as bigint) * 8192 AS Used, " +
                "type_desc as Type FROM sys.master_files WHERE " +
                $"DB_NAME(database_id) = '{DatabaseName?.Replace("'", "''")}' AND (type_desc = 'ROWS' or type_desc = 'LOG') GROUP BY type_desc";

            return Translate(
            await query.QueryAsync<DatabaseFileSize>(
                new Query(
                    sql2,
                    "Database size"),
                storage));
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to retrieve DB size for storage " + storage + ": " + ex.Message);
        }

        // When both queries fail, the result is a DatabaseSize with every value at zero.
        return new DatabaseSize();
    }

    /// <inheritdoc/>
    public async Task<long> GetMaxDatabaseSizeAsync()
    {

        try
        {
            var query = commands.CreateQueryRequest();
            const string sql = "SELECT cast(DATABASEPROPERTYEX(DB_NAME(), 'MaxSizeInBytes') as bigint)";

            var items = await query.QueryAsync<long?>(
                new Query(
                    sql,
                    "Database size"));

            long? res = items?.FirstOrDefault();

            // A missing or zero limit becomes a fixed byte count on LocalDB. On other servers it
            // is logged at debug level and 0 is returned.
            if (res is null || res == 0)
            {
                if (ServerInfo?.IsLocalDB == 1)
                {
                    return 10737418240L;
                }
                else if (logger.IsDebugEnabled)
                {
                    logger.Debug($"Max DB size {res} Server info: {ServerInfo}");
                }
            }

            return res ?? 0;
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to retrieve max DB size: " + ex.Message);
        }

        return 0;
    }

    /// <inheritdoc/>
    public async Task<double> GetUsedSpacePercentageAsync()
    {
        long maxSize = await GetMaxDatabaseSizeAsync();
        // A limit of 0 means unknown, so the method returns 0 instead of dividing by zero.
        // Example: 5,000,000 bytes used with a 100,000,000-byte limit gives 5.0.
        if (maxSize == 0)
        {
            return 0;
        }

        var size = await GetDatabaseSizeAsync();

        return size.RowsUsed * 100d / maxSize;
    }

    /// <inheritdoc/>
    public async Task<double> GetAllocatedSpacePercentageAsync()
    {
        long maxSize = await GetMaxDatabaseSizeAsync();
        if (maxSize == 0)
        {
            // Same guard as the used-space percentage, but based on allocated data-file bytes.
            return 0;
        }

        var size = await GetDatabaseSizeAsync();

        return size.RowsAllocated * 100d / maxSize;
    }

    /// <inheritdoc/>
    public DateTime? GetLastUpgradeDateTime()
    {
        return ReadRecord()?.LastUpgradeDateTime;
    }

    /// <inheritdoc />
    public string GetDatabaseOwner()
    {
        return ReadRecord()?.Owner;
    }

    /// <inheritdoc />
    public int GetDatabaseVersion() => ReadRecord().DbVersion;

    /// <inheritdoc />
    public int GetUIVersion() => ReadRecord().UIVersion;

    /// <inheritdoc />
    public string GetInstallationId()
    {
        if (installationId is null)
        {
            // Starts from the configured id, or Guid.Empty if there is none. The stored id
            // replaces it when the row can be read. The result is formatted as 32 hex digits
            // without hyphens and cached even when the fallback was used.
            Guid id = deploySettings.Value?.InstallationId ?? Guid.Empty;
            try
            {
                id = ReadRecord().InstallationId;
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to retrieve the installation Id. Configured Id: {deploySettings.Value?.InstallationId}", ex);
            }

            installationId = id.ToString("N");
        }

        return installationId;
    }

    /// <inheritdoc />
    public Task CheckOwnerAsync()
    {
        var owner = GetDatabaseOwner();
        logger.Info("Database owner: " + owner);
        // The check throws only when an owner is recorded, it differs from this machine's name
        // (ignoring case), IgnoreDBOwner is off, and the connection is not LocalDB. A null owner
        // never throws.
        if (owner is null || !owner.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            if (!deploySettings.Value.IgnoreDBOwner && owner != null && !connectionService.IsLocalDB())
            {
                throw new BadRequestException(
                    string.Format(
                        Resources.Errors.Storage_DatabaseOwnerMismatch,
                        DatabaseName,
                        owner));
            }
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public async Task UpdateAsync()
    {
        var command = commands.CreateUpdateRequest();
        command.AddParameter(nameof(GlobalRecord.DbVersion), SchemaVersion);
        // Writes the same fixed UI version that InitializeGlobalTableAsync seeds.
        command.AddParameter(nameof(GlobalRecord.UIVersion), 73);

        if (deploySettings.Value.ReplaceDBOwner)
        {
            command.AddParameter(nameof(GlobalRecord.Owner), Environment.MachineName);
        }

        // This compares against the stored version before the update executes, so the upgrade time
        // is written only when the schema version actually changes.
        if (SchemaVersion != GetDatabaseVersion())
        {
            command.AddParameter(nameof(GlobalRecord.LastUpgradeDateTime), DateTime.UtcNow);
        }

        // The update is executed with no conditions.
        await command.ExecuteAsync(Array.Empty<CommandCondition>(), GlobalTableName, null);
    }

    /// <inheritdoc />
    public Task<GlobalRecord> ReadMetadataRecordAsync(string targetStorage = null)
    {
        var query = commands.CreateQueryRequest();

        return query.QuerySingleAsync<GlobalRecord>(
            new Query(
                $"SELECT TOP(1) * from [{GlobalTableName}]",
                GlobalTableName),
            storage: targetStorage);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// A synchronous read that returns null when the table has no rows. Callers that dereference
    /// the result directly throw in that case.
    /// </summary>
    private GlobalRecord ReadRecord()
    {
        var query = commands.CreateQueryRequest();

        return query.Query<GlobalRecord>(
            new Query(
                $"SELECT TOP(1) * from [{GlobalTableName}]",
                GlobalTableName)).FirstOrDefault();
    }

    private async Task InitializeGlobalTableAsync()
    {
        // When the table already exists, no seed row is inserted, even if the table is empty.
        if (commands.Schema.IsTablePresent(GlobalTableName))
        {
            return;
        }

        logger.Info($"Creating the table {GlobalTableName}");
        string sql = $@"
                    CREATE TABLE [{GlobalTableName}] (
                    {nameof(GlobalRecord.DbVersion)} int NOT NULL,
                    {nameof(GlobalRecord.UIVersion)} int NOT NULL DEFAULT(0),
                    {nameof(GlobalRecord.InstallationId)} uniqueidentifier NOT NULL DEFAULT(newsequentialid()),
                    {nameof(GlobalRecord.InstallationDateTime)} datetime2 NOT NULL,
                    {nameof(GlobalRecord.LastUpgradeDateTime)} datetime2 NULL,
                    {nameof(GlobalRecord.Owner)} nvarchar(450) NULL)";

        await commands.CreateCommandRequest().ExecuteAsync(sql, 0, GlobalTableName);

        Guid? installationId = deploySettings?.Value.InstallationId;

        // Global
        var globalInitCmd = commands.CreateInsertRequest();
        globalInitCmd.AddParameter(nameof(GlobalRecord.DbVersion), SchemaVersion);
        globalInitCmd.AddParameter(nameof(GlobalRecord.UIVersion), 73);
        // Uses the configured id unless it is null or empty, in which case a new GUID is
        // generated. This explicit value replaces the column's newsequentialid default.
        globalInitCmd.AddParameter(nameof(GlobalRecord.InstallationId), (installationId.HasValue && installationId.Value != Guid.Empty) ? installationId.Value : Guid.NewGuid());
        globalInitCmd.AddParameter(nameof(GlobalRecord.InstallationDateTime), DateTime.UtcNow);
        globalInitCmd.AddParameter(nameof(GlobalRecord.Owner), Environment.MachineName);

        await globalInitCmd.ExecuteNoQueryAsync(GlobalTableName);
    }

    /// <summary>
    /// Takes the first ROWS entry and the first LOG entry. A missing entry leaves its values at
    /// zero, and a null input yields all zeros.
    /// </summary>
    internal static DatabaseSize Translate(IEnumerable<DatabaseFileSize> items)
    {
        var result = new DatabaseSize();
        var row = items?.FirstOrDefault(a => a.Type.Is("ROWS"));
        if (row != null)
        {
            result.RowsAllocated = row.Allocated;
            result.RowsUsed = row.Used;
        }

        var log = items?.FirstOrDefault(a => a.Type.Is("LOG"));
        if (log != null)
        {
            result.LogsAllocated = log.Allocated;
            result.LogsUsed = log.Used;
        }

        return result;
    }

    /// <summary>
    /// Row shape for the size queries, filled from their Allocated, Used and Type columns.
    /// </summary>
    internal class DatabaseFileSize
    {
        public long Allocated { get; set; }
        public long Used { get; set; }
        public string Type { get; set; }
    }

    private async Task UpdateOwnerAsync()
    {
        await CheckOwnerAsync();

        // Global
        var command = commands.CreateUpdateRequest();
        // Replaces the recorded owner with this machine's name after CheckOwnerAsync has passed.
        command.AddParameter(nameof(GlobalRecord.Owner), Environment.MachineName);

        await command.ExecuteAsync(Array.Empty<CommandCondition>(), GlobalTableName, null);

        logger.Info("Database owner updated: " + Environment.MachineName);
    }

    #endregion
}
