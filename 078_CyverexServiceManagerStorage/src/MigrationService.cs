namespace Cyverex.ServiceManager.Storage;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Dapper;

/// <summary>
/// Represents a utility service for managing the Guardian database migration process.
/// </summary>
public class MigrationService : IMigrationService, IContractUpgrader
{
    private readonly ILog logger;
    private readonly IPersistentSettings persistentSettings;
    private readonly IDatabaseSettingsConfigurator settingsConfigurator;
    private readonly IDatabaseConnectionService connectionService;
    private readonly Microsoft.Extensions.DependencyInjection.IServiceCollection services;
    private readonly IServiceProvider serviceProvider;
    private readonly IDataCopyService copyService;
    private readonly IDatabaseMetadata databaseMetadata;
    private readonly IServerInformationService serverInformationService;
    private readonly INotificationSources notificationSources;
    private readonly IEntitySchemaRegistry schemaRegistry;
    private readonly IRequestService requestService;
    private readonly IJobServices jobsServices;
    private readonly ILoggingService loggingService;
    private readonly IApplicationStateControl applicationStateControl;
    private readonly ISchema schema;

    /// <summary>
    /// Initializes a new instance of the <see cref="MigrationService"/> class.
    /// </summary>
    /// <param name="services">The services collection.</param>
    /// <param name="serviceProvider">The service provider.</param>
    /// <param name="connectionService">The database connection service.</param>
    /// <param name="persistentSettings">The persistent settings service.</param>
    /// <param name="settingsConfigurator">The database settings configurator.</param>
    /// <param name="databaseMetadata">The database metadata.</param>
    /// <param name="copyService">The data copy service.</param>
    /// <param name="notificationSources">The notification sources.</param>
    /// <param name="serverInformationService">The server information service.</param>
    /// <param name="schemaRegistry">The entity schema registry.</param>
    /// <param name="requestService">The request service.</param>
    /// <param name="jobsServices">The job services.</param>
    /// <param name="loggingService">The logging service.</param>
    /// <param name="applicationStateControl">The application state control service.</param>
    /// <param name="schema">The database schema.</param>
    /// <param name="logger">The logger.</param>
    public MigrationService(
        IServiceCollection services,
        IServiceProvider serviceProvider,
        IDatabaseConnectionService connectionService,
        IPersistentSettings persistentSettings,
        IDatabaseSettingsConfigurator settingsConfigurator,
        IDatabaseMetadata databaseMetadata,
        IDataCopyService copyService,
        INotificationSources notificationSources,
        IServerInformationService serverInformationService,
        IEntitySchemaRegistry schemaRegistry,
        IRequestService requestService,
        IJobServices jobsServices,
        ILoggingService loggingService,
        IApplicationStateControl applicationStateControl,
        ISchema schema,
        ILog logger)
    {
        this.logger = logger;
        this.connectionService = connectionService;
        this.persistentSettings = persistentSettings;
        this.services = services;
        this.serviceProvider = serviceProvider;
        this.copyService = copyService;
        this.databaseMetadata = databaseMetadata;
        this.schema = schema;
        this.notificationSources = notificationSources;
        this.serverInformationService = serverInformationService;
        this.schemaRegistry = schemaRegistry;
        this.requestService = requestService;
        this.jobsServices = jobsServices;
        this.settingsConfigurator = settingsConfigurator;
        this.loggingService = loggingService;
        this.applicationStateControl = applicationStateControl;
    }

    /// <summary>
    /// Checks the migration readiness for the specified database server and database name.
    /// </summary>
    /// <param name="server">The database server name or IP address.</param>
    /// <param name="database">The database name.</param>
    /// <param name="databasePath">The database file path.</param>
    /// <param name="user">The username for authentication.</param>
    /// <param name="password">The password for authentication.</param>
    /// <param name="additionalParameters">Additional connection parameters.</param>
    /// <param name="archiveDatabase">Indicates whether the database is an archive database.</param>
    /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
    public async Task<MigrationCheckResult> CheckAsync(
        string server,
        string database,
        string databasePath,
        string user,
        string password,
        string additionalParameters,
        bool archiveDatabase)
    {
        // Size, version and tier restrictions apply only to non-archive targets.
        bool enforceRestrictions = !archiveDatabase;
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = server,
            ConnectTimeout = 0
        };

        if (!string.IsNullOrEmpty(user))
        {
            builder.UserID = user;
            builder.Password = password;
        }
        else
        {
            builder.IntegratedSecurity = true;
        }

        // Encryption starts off and is switched on only for Azure. Any keys the caller passes in
        // additional parameters are applied after this and can override it.
        builder.Encrypt = false;
        builder.Remove("MultipleActiveResultSets");
        builder.Remove("TrustServerCertificate");

        if (!string.IsNullOrEmpty(additionalParameters))
        {
            this.SetAdditionalParameters(additionalParameters, builder);
        }

        // An empty database name falls back to the default catalog name, both for the check and
        // for the result.
        if (string.IsNullOrEmpty(database))
        {
            database = "Cyverex.Guardian";
        }

        var currentBuilder = this.connectionService.CreateBuilder();
        this.CheckDatabaseName(currentBuilder.DataSource, currentBuilder.InitialCatalog, builder.DataSource, database);
        // A connect timeout of zero here means the caller's additional parameters set none, so the
        // timeout of the current storage is carried over. It is kept aside because the master
        // check below always runs with 30 seconds.
        var timeout = builder.ConnectTimeout == 0 ? currentBuilder.ConnectTimeout : builder.ConnectTimeout;
        // The checks against master use a fixed 30 second timeout. The saved timeout is put back
        // once the check switches to the target catalog.
        builder.ConnectTimeout = 30;
        builder.InitialCatalog = "master";

        var result = new MigrationCheckResult();
        using (var masterConnection = await this.connectionService.OpenConnectionStringAsync(builder.ConnectionString))
        {
            this.logger.Info($"Checking connection to {server}");
            result.ServerInfo = this.serverInformationService.GetServerInfo(masterConnection);
            result.DatabaseExists = await this.serverInformationService.IsDatabasePresentAsync(masterConnection, database);

            // The server's own report wins. The host name suffix is only used when no server info
            // came back, or when it leaves IsAzure unset.
            bool isAzure = result.ServerInfo is { IsAzure: var v } ? v : (server?.EndsWith("database.windows.net", StringComparison.OrdinalIgnoreCase) ?? false);

            if (isAzure)
            {
                if (!string.IsNullOrEmpty(databasePath))
                {
                    // Azure takes no file path because the database cannot be attached from a file
                    // there.
                    throw new BadRequestException(Errors.Storage_AzureServerPathNotEmpty);
                }

                builder.Encrypt = true;
            }
            else if (enforceRestrictions)
            {
                // An unknown version passes. Only a known major version below SQL 2017 is refused.
                if (result.ServerInfo?.Version != null &&
                    result.ServerInfo.Version.Major < SQLVersion.SQL2017)
                {
                    throw new NotSupportedException(Errors.Storage_MigrationVersionCheckFailed);
                }
            }

            builder.InitialCatalog = database;
            builder.ConnectTimeout = timeout;

            if (result.DatabaseExists)
            {
                this.logger.Warn($"Database {server}:{database} already exists");

                using (var databaseConnection = await this.connectionService.OpenConnectionStringAsync(builder.ConnectionString))
                {
                    if (enforceRestrictions && isAzure)
                    {
                        await this.CheckAzureTierAsync(databaseConnection, masterConnection);
                    }

                    this.logger.Info($"Checking {server}:{database} content");
                    GlobalRecord global = null;

                    try
                    {
                        // A missing Global table or an empty one throws, and either case is logged
                        // and treated as no content.
                        global = await databaseConnection.QueryFirstAsync<GlobalRecord>("SELECT TOP(1) * FROM Global", commandTimeout: 0);
                    }
                    catch (Exception e)
                    {
                        this.logger.Warn("Unable to query Global table: " + e.Message);
                    }

                    if (global != null)
                    {
                        result.Owner = global.Owner;

                        // A DbVersion of 0 is treated as unknown and never blocks. Only a schema
                        // strictly newer than the one this build knows is refused, because it
                        // could not be read back.
                        if (global.DbVersion != 0 && global.DbVersion > this.databaseMetadata.SchemaVersion)
                        {
                            throw new NotSupportedException(string.Format(
                                Errors.Storage_SqlSchemaVersionNewer,
                                database,
                                global.DbVersion,
                                this.databaseMetadata.SchemaVersion));
                        }
                    }

                    // Tables count as existing only when the Global row could be read. A failed or
                    // empty Global query therefore reports no tables, whatever else is in the
                    // database.
                    result.TablesExist = global != null && this.CheckTables(databaseConnection);
                }
            }

            if (!string.IsNullOrEmpty(databasePath))
            {
                builder.AttachDBFilename = databasePath;
                this.ValidatePath(builder.AttachDBFilename);

                string extension = System.IO.Path.GetExtension(builder.AttachDBFilename);

                // Any non-mdf extension is also treated as part of a folder name, so
                // D:\Data\db.bak becomes D:\Data\db.bak\<database>.mdf.
                if (string.IsNullOrEmpty(extension) || !extension.Equals(".mdf", StringComparison.OrdinalIgnoreCase))
                {
                    // A path without an .mdf extension is taken as a folder, and the file is named
                    // after the database. For example, D:\Data with database Cyverex.Guardian
                    // becomes D:\Data\Cyverex.Guardian.mdf.
                    builder.AttachDBFilename = System.IO.Path.Combine(builder.AttachDBFilename, database + ".mdf");
                }
            }

            result.Tables = GetConfigurationTables();
            result.Settings = new DataBaseSettings(this.connectionService.GetSettings());
            // The returned connection string holds the target catalog, the restored timeout and
            // any attach file. It is what InitStorageAsync and the copy calls later use.
            result.Settings.ConnectionString = builder.ConnectionString;
            result.Settings.IsArchive = archiveDatabase;

            return result;
        }
    }

    /// <summary>
    /// Initializes the database storage by ensuring the necessary tables and configurations are present.
    /// </summary>
    /// <param name="settings">The database settings.</param>
    /// <param name="initTables">Indicates whether to initialize the tables.</param>
    /// <param name="updateContracts">Indicates whether to update the contracts.</param>
    /// <param name="preserveDbOwner">Indicates whether to preserve the database owner.</param>
    /// <param name="reportServiceState">Indicates whether to report the service state.</param>
    /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
    public async Task InitStorageAsync(
        DataBaseSettings settings,
        bool initTables,
        bool updateContracts = false,
        bool preserveDbOwner = false,
        bool reportServiceState = false)
    {
        // Create the initializer
        IServiceCollection localServices = new ServiceCollection();

        foreach (var service in this.services)
        {
            localServices.Add(service);
        }

        // Configure is applied before the local options are registered, so anything read through
        // the configurator already matches the target.
        this.settingsConfigurator.Configure(settings);
        localServices.Configure<DataBaseSettings>(c =>
        {
            c.ConnectionString = settings.ConnectionString;
            c.RetryErrors = settings.RetryErrors;
            c.IsArchive = settings.IsArchive;
        });

        localServices.AddSingleton(x => this.schema);

        // Provider schema depends on notification definitions, try to use already built one, if available.
        localServices.AddSingleton(this.notificationSources);
        localServices.AddSingleton(this.logger);
        localServices.AddSingleton(this.loggingService);

        // The initializer gets its own copy of the schema registry, so changes made while setting
        // up the target do not leak into the live registry.
        localServices.AddSingleton(this.schemaRegistry.Copy(true));

        // The command line is wrapped without --RecreateInstance (case-insensitive), so
        // initializing the target never acts on that switch from the running process.
        localServices.AddSingleton<ICommandLine>(sp =>
        {
            var commandLine = serviceProvider.GetRequiredService<ICommandLine>();

            return new Service.CommandLine(commandLine.Args
                .Where(x => string.Compare(x, "--RecreateInstance", ignoreCase: true) != 0)
                .ToArray());
        });

        localServices.Configure<DeploySettings>(c =>
        {
            // The existing owner check is always skipped. The owner is replaced unless the caller
            // asks to keep it.
            c.IgnoreDBOwner = true;
            c.ReplaceDBOwner = !preserveDbOwner;
        });

        if (reportServiceState)
        {
            // The state control is registered only on request. Without it the initializer resolves
            // whatever the copied registrations provide.
            localServices.AddSingleton(this.applicationStateControl);
        }

        using (var provider = localServices.BuildServiceProvider())
        {
            IDatabaseInitializer initializer = provider.GetRequiredService<IDatabaseInitializer>();
            await initializer.ConfigureAsync();

            if (initTables)
            {
                await initializer.InitAsync();
            }

            // Contracts are committed only when configure and init both succeeded. Any startup
            // failure is rethrown afterwards, so callers see it whether or not contracts were
            // updated.
            if (initializer.StartupFailure == null)
            {
                if (updateContracts)
                {
                    await initializer.CommitUpgradeAsync();
                }
            }

            if (initializer.StartupFailure != null)
            {
                throw initializer.StartupFailure;
            }
        }
    }

    /// <summary>
    /// Copies the data from the current database to the target database.
    /// </summary>
    /// <param name="targetSettings">The target database settings.</param>
    /// <param name="token">The cancellation token.</param>
    /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
    public async Task CopyDataAsync(DataBaseSettings targetSettings, CancellationToken token = default)
    {
        // The target is registered under a fixed storage name, and the copy service resolves the
        // destination by that name. A later call with other settings replaces it.
        this.connectionService.RegisterStorage("MigrationTarget", targetSettings);

        // Tables are copied one by one, in the order of the configuration list. Cleanup and
        // excluded columns are passed as in CopyTableAsync.
        foreach (var migrationItem in GetConfigurationTables())
        {
            await this.copyService.CopyAsync(
                null, 
                migrationItem.Name, 
                "MigrationTarget", 
                migrationItem.Name, 
                migrationItem.Filter,
                migrationItem.Cleanup,
                migrationItem.ExcludedColumns,
                token);
        }
    }

    /// <summary>
    /// Copies the specified table from the current database to the target database.
    /// </summary>
    /// <param name="targetSettings">The target database settings.</param>
    /// <param name="table">The migration item representing the table to copy.</param>
    /// <param name="token">The cancellation token.</param>
    /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
    public async Task CopyTableAsync(DataBaseSettings targetSettings, MigrationItem table, CancellationToken token = default)
    {
        this.connectionService.RegisterStorage("MigrationTarget", targetSettings);
        await this.copyService.CopyAsync(
            null,
            table.Name,
            "MigrationTarget",
            table.Name,
            table.Filter,
            table.Cleanup,
            table.ExcludedColumns,
            token);
    }

    /// <summary>
    /// Saves the database settings to the persistent settings storage.
    /// </summary>
    /// <param name="settings">The database settings.</param>
    /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
    public Task SaveSettingsAsync(DataBaseSettings settings)
    {
        this.persistentSettings.Save(settings);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Upgrades the database schema from the current version to the new version.
    /// </summary>
    /// <param name="currentVersion">The current schema version.</param>
    /// <param name="newVersion">The new schema version.</param>
    /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
    public async Task UpgradeAsync(int currentVersion, int newVersion)
    {
        // Only stores whose schema version is below 255 get the job template repair. Newer stores
        // skip it.
        if (currentVersion < 255)
        {
            await this.UpgradeJobTemplateIdAsync();
        }
    }

    /// <summary>
    /// Runs the migration job to migrate the database to the specified server and database.
    /// </summary>
    /// <param name="server">The database server name or IP address.</param>
    /// <param name="database">The target database name.</param>
    /// <param name="databasePath">The target database file path.</param>
    /// <param name="user">The username for the database connection.</param>
    /// <param name="password">The password for the database connection.</param>
    /// <param name="additionalParameters">Additional parameters for the database connection.</param>
    /// <param name="ignoreOwner">Indicates whether the database owner should be ignored during the migration.</param>
    /// <param name="copyData">Indicates whether the data should be copied during the migration.</param>
    /// <param name="restart">Indicates whether the system should be restarted after the migration.</param>
    /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
    public async Task RunJobAsync(
        string server,
        string database,
        string databasePath,
        string user,
        string password,
        string additionalParameters,
        bool ignoreOwner,
        bool copyData,
        bool restart)
    {
        var migrationAction = new migrationActionConfig()
        {
            name = Cyverex.ServiceManager.Resources.Messages.Storage_MigrationActionName,
            critical = true,
            serverName = server,
            databaseName = database,
            databasePath = databasePath,
            userName = user,
            password = password,
            additionalParameters = additionalParameters,
            copyData = copyData,
            ignoreOwner = ignoreOwner,
            restart = restart,
            disabled = false
        };

        var rule = new storageConfigurationJob()
        {
            templateId = "7B5CEB44-D56A-4024-9A72-0BD5DA0CA126",
            name = Resources.Messages.Storage_MigrationJobName,
            actions = new[] { migrationAction }
        };

        // Use update if job exists in case restart failed.
        var job = await this.jobsServices.CreateOrUpdateSystemJobAsync(rule, UpdateBehaviour.Always, false, false);
        // The job is started right away by its id. The migration itself runs in the job, not in
        // this call.
        await this.jobsServices.StartSystemJobAsync(job.id, null, false, null);
    }

    /// <summary>
    /// Checks if the target server and database names are unique.
    /// </summary>
    /// <param name="currentServer">The current database server name or IP address.</param>
    /// <param name="currentDatabase">The current database name.</param>
    /// <param name="targetServer">The target database server name or IP address.</param>
    /// <param name="targetDatabase">The target database name.</param>
    private void CheckDatabaseName(string currentServer, string currentDatabase, string targetServer, string targetDatabase)
    {
        if (currentDatabase.Equals(targetDatabase, StringComparison.OrdinalIgnoreCase))
        {
            // The same catalog name is refused when both sides name the same server, or when both
            // name this machine (as localhost or the machine name). Otherwise the current store
            // could be migrated onto itself.
            if (currentServer.Equals(targetServer, StringComparison.OrdinalIgnoreCase) ||
                IsLocalServer(currentServer) && IsLocalServer(targetServer))
            {
                throw new BadRequestException(Errors.Storage_DatabaseInUse);
            }
        }
    }

    private bool IsLocalServer(string server)
    {
        // Only the literal localhost and the machine name are recognised as local. Addresses and
        // instance suffixes are compared as plain text.
        return server.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    private async Task CheckAzureTierAsync(IDbConnection connection, IDbConnection masterConnection)
    {
        azureDatabaseTier tier = await this.serverInformationService.GetAzureTierAsync(connection, masterConnection);

        // A tier that cannot be determined is allowed. Only a tier that is known and reported as
        // unsupported stops the check.
        if (tier != null && !tier.isSupported)
        {
            throw new NotSupportedException(Errors.Storage_AzureTierNotSupported.SafeFormat(tier.displayName));
        }
    }

    private bool CheckTables(SqlConnection connection)
    {
        try
        {
            List<string> tableList = new List<string>();

            // The restriction array filters on the fourth schema column, table type, so views are
            // not counted as configuration tables.
            DataTable userTables = connection.GetSchema("Tables", new string[] { null, null, null, "BASE TABLE" });

            foreach (DataRow row in userTables.Rows)
            {
                foreach (DataColumn col in userTables.Columns)
                {
                    if (col.ColumnName == "TABLE_NAME")
                    {
                        tableList.Add(row[col].ToString());
                    }
                }
            }

            var configurationTables = GetConfigurationTables().Select(t => t.Name);
            var matchesTables = configurationTables.Intersect(tableList);

            this.logger.Info($"Config table count: {configurationTables.Count()} Matched count: {matchesTables.Count()}");
            // The target counts as already holding the configuration only when more than half of
            // the expected tables are present. Integer division rounds down, so with 35 expected
            // tables 17 is half and at least 18 must match.
            return matchesTables.Count() > configurationTables.Count() / 2;
        }
        catch (Exception e)
        {
            this.logger.Warn($"Failed to retrieve " + connection.DataSource + " tables: " + e.Message);
        }

        return false;
    }

    private void SetAdditionalParameters(string additionalParameters, SqlConnectionStringBuilder builder)
    {
        if (!string.IsNullOrEmpty(additionalParameters))
        {
            SqlConnectionStringBuilder additionalStringBuilder;

            try
            {
                additionalStringBuilder = new SqlConnectionStringBuilder(additionalParameters);
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Additional params validation failed: {ex.Message}");
                throw new BadRequestException(string.Format(Errors.Storage_InvalidAdditionalParams, ex.Message));
            }

            // The builder is enumerated through its non-generic interface to get the keys that
            // were actually parsed from the text.
            var additinalKeyValues = ((System.Collections.IEnumerable)additionalStringBuilder).OfType<KeyValuePair<string, object>>();

            // Text that is not blank but yields no keys is refused, so garbage does not silently
            // produce a default connection.
            if (!string.IsNullOrWhiteSpace(additionalParameters) && !additinalKeyValues.Any())
            {
                throw new BadRequestException(string.Format(Errors.Storage_InvalidAdditionalParams, string.Empty));
            }

            foreach (var keyValue in additinalKeyValues)
            {
                // The value is read back through the indexer so it has the builder's typed form,
                // such as int for a timeout or bool for a flag.
                var value = additionalStringBuilder[keyValue.Key];

                SetAdditionalParameter(keyValue.Key, value, builder);
            }
        }
    }

    private void SetAdditionalParameter(string name, object value, SqlConnectionStringBuilder builder)
    {
        string stringValue = value as string;

        // A missing value or a blank string value is refused by name, before anything is written
        // to the builder.
        if (value == null || stringValue != null && string.IsNullOrWhiteSpace(stringValue))
        {
            throw new BadRequestException(string.Format(Errors.Storage_InvalidAdditionalParamsEmptyValue, name));
        }

        try
        {
            builder.Add(name, value);
        }
        catch (Exception e)
        {
            this.logger.Warn($"Failed to set SQL connection parameter: {name}", e);

            // Force set as string if value type invalid.
            if (stringValue is null)
            {
                builder.Add(name, value?.ToString());
            }
        }
    }

    private void ValidatePath(string path)
    {
        try
        {
            // GetFullPath is used only to reject malformed paths. Its result is not used.
            System.IO.Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            this.logger.Warn($"DB path " + path + " validation failed: " + ex.Message);

            // A SecurityException is logged but lets the path through. Every other failure is
            // reported as a bad path.
            if (ex is not SecurityException)
            {
                throw new BadRequestException(Errors.Storage_InvalidDatabsePath);
            }
        }
    }

    private static MigrationItem[] GetConfigurationTables()
    {
        // Restore, rollback and migration jobs are left out so they are not recreated on the
        // target. Rows with a null objectType are still copied.
        const string JobFilter = "(objectType != 'cyverex.graph.restoreJob' and " +
            "objectType != 'cyverex.graph.rollbackJob' and " +
            "objectType != 'cyverex.graph.storageConfigurationJob') or objectType is NULL";

        const string LinkFilter = "LinkTable = 'Links'";
        // Only rows with a non-zero databaseType are copied, and the entry asks for cleanup first.
        string ArchiveFilter = "databaseType <> 0";

        // NOTE: it is important to put LinkDefinition before Links
        return new[]
        {
            new MigrationItem("LinkDefinition", LinkFilter, true),
            new MigrationItem("Links"),
            new MigrationItem("Tenants"),
            new MigrationItem("Domains"),
            new MigrationItem("SyncServers"),
            new MigrationItem("Credentials"),
            new MigrationItem("Jobs", JobFilter, false),
            new MigrationItem("Principals"),
            new MigrationItem("Accounts"),
            new MigrationItem("Roles"),
            new MigrationItem("Rules", new string[] { "openAlertCount" }),
            new MigrationItem("Connectors"),
            new MigrationItem("RetentionRules"),
            new MigrationItem("Subscriptions"),
            new MigrationItem("Settings"),
            new MigrationItem("Queries"),
            new MigrationItem("Categories"),
            new MigrationItem("MaintenanceSettings"),
            new MigrationItem("ProfileElements"),
            new MigrationItem("Agents"),
            new MigrationItem("ManagedHosts"),
            new MigrationItem("Storages"),
            new MigrationItem("BackupSets"),
            new MigrationItem("RecycleBin"),
            new MigrationItem("Controllers"),
            new MigrationItem("BackupForests"),
            new MigrationItem("JobSettings"),
            new MigrationItem("ManagedSubscriptions"),
            new MigrationItem("RecoverySites"),
            new MigrationItem("NotificationRules"),
            new MigrationItem("NotificationChannels"),
            new MigrationItem("Scripts"),
            new MigrationItem("AggregationRules"),
            new MigrationItem("UISettings"),
            new MigrationItem("ArchiveDatabases", ArchiveFilter, true)
        };
    }

    private async Task UpgradeJobTemplateIdAsync()
    {
        // 6.7.0 had a bug to create the job without a template.
        try
        {
            FilterOption existing = new FilterOption($"name eq '{Resources.Messages.Storage_MigrationJobName}' and objectType eq 'cyverex.graph.storageConfigurationJob'");
            // Only the migration job created with this resource name is looked up. Jobs of other
            // names are not repaired.
            var match = await this.requestService.SearchFirstAsync<retentionJob>(GraphPath.Jobs, new[] { "id" }, new[] { existing });

            // The template id is patched only when it is missing, so running this again changes
            // nothing.
            if (match != null && string.IsNullOrEmpty(match.templateId))
            {
                var patch = new GraphObject();
                patch.Set("templateId", "7B5CEB44-D56A-4024-9A72-0BD5DA0CA126");
                await this.requestService.UpdateAsync(GraphPath.Build(GraphPath.Jobs, match.GetId()), patch, true);
            }
        }
        catch (Exception e)
        {
            this.logger.Warn("Failed to upgrade the migration job.", e);
        }
    }
}
