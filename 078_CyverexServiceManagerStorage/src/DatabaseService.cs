/*
 * Manages SQL Server databases through an injected connection factory: it checks connectivity,
 * tests whether a database exists, finds its data file path, and creates, attaches, detaches and
 * deletes databases. Most operations open a master connection, build T-SQL with bracket-escaped
 * identifiers or escaped literals, and run it with command timeout 0, meaning no limit. Failures
 * are logged and rethrown through the error translator, except in IsPresentAsync, GetPathAsync and
 * SetIsolationAsync, which absorb them. The public create and attach paths expand file names first
 * and share the private CreateAsync, which runs CREATE DATABASE, then sets simple recovery, then
 * read-committed snapshot.
 */
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Dapper;
using log4net;

namespace Cyverex.ServiceManager.Storage;

using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Extensions;

/// <summary>
/// A class that represents a database service.
/// </summary>
/// <seealso cref="IDatabaseService"/>
public class DatabaseService : IDatabaseService
{
    /// <summary>
    /// OpenMasterAsync connections serve the server-level statements; OpenAsync is used only by the
    /// non-master connection check and the path fallback.
    /// </summary>
    private readonly IDatabaseConnectionService connectionFactory;
    private readonly IDatabaseMetadata databaseMetadata;
    private readonly ILog logger;
    private readonly IStorageErrorTranslator errorTranslator;
    /// <summary>
    /// Used only by IsPresentAsync to test for a database on a master connection.
    /// </summary>
    private readonly IServerInformationService serverInformationService;

    /// <summary>
    /// Initializes a new instance of the <see cref="DatabaseService"/> class.
    /// </summary>
    /// <param name="connectionFactory">Connection factory.</param>
    /// <param name="errorTranslator">Error translator.</param>
    /// <param name="databaseMetadata">Database metadata.</param>
    /// <param name="serverInformationService">The service is used to get server information.</param>
    /// <param name="logger">Logger.</param>
    public DatabaseService(
        IDatabaseConnectionService connectionFactory,
        IStorageErrorTranslator errorTranslator,
        IDatabaseMetadata databaseMetadata,
        IServerInformationService serverInformationService,
        ILog logger)
    {
        this.logger = logger;
        this.connectionFactory = connectionFactory;
        this.errorTranslator = errorTranslator;
        this.databaseMetadata = databaseMetadata;
        this.serverInformationService = serverInformationService;
    }

    /// <inheritdoc />
    public async Task CheckConnectionAsync(int timeout, bool accessMaster)
    {
        try
        {
            // The same timeout bounds both opening the connection and the probe query.
            using var masterConnection =
                accessMaster
                    ? await this.connectionFactory.OpenMasterAsync(timeout: timeout).ConfigureAwait(false)
                    : await this.connectionFactory.OpenAsync(timeout: timeout).ConfigureAwait(false);
            // A trivial round-trip proves the connection can actually execute commands, not just
            // open.
            await masterConnection.QueryAsync<object>("SELECT 1", commandTimeout: timeout).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            this.logger.Error("Connection check failed", ex);
            // Any failure, whether opening or querying, reaches the caller as the translated
            // storage exception rather than the raw driver error.
            throw this.errorTranslator.Translate(ex);
        }
    }

    /// <inheritdoc/>
    public async Task<bool> IsPresentAsync(string databaseName)
    {
        try
        {
            using (var masterConnection = await this.connectionFactory.OpenMasterAsync().ConfigureAwait(false))
            {
                return await this.serverInformationService.IsDatabasePresentAsync(masterConnection, databaseName).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            this.logger.Error("Failed to check if the database exists", ex);
            // Errors count as "absent" instead of being thrown, so AttachAsync can call this
            // inside its catch without a second exception escaping from here.
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<string> GetPathAsync(string databaseName)
    {
        try
        {
            using (var masterConnection = await this.connectionFactory.OpenMasterAsync().ConfigureAwait(false))
            {
                // The name is embedded as an escaped literal; the result rows are dynamic, so
                // DATABASE_ID is read by name below.
                var statement1 = $"SELECT DATABASE_ID FROM SYS.DATABASES WHERE NAME = '{databaseName.EscapeLiteral()}'";
                var id = await masterConnection.QueryAsync(statement1, commandTimeout: 0).ConfigureAwait(false);
                // No matching row skips to the final null return.
                if (id.Any())
                {
                    try
                    {
                        var statement2 =
                            "SELECT PHYSICAL_NAME FROM SYS.MASTER_FILES WHERE DATABASE_ID = '{0}' AND TYPE = 0";
                        // TYPE = 0 selects data (rows) files; FirstOrDefault returns the first
                        // such path or null. This query has no explicit commandTimeout, unlike the
                        // others here.
                        return (await masterConnection
                            .QueryAsync<string>(string.Format(statement2, (object)id.First().DATABASE_ID)).ConfigureAwait(false))
                            .FirstOrDefault();
                    }
                    catch (Exception sysEx) // Fall back to direct connection (traditional approach)
                    {
                        this.logger.Warn("Failed to get the database path from master", sysEx);
                        // The fallback queries sys.database_files, which describes whichever
                        // database the OpenAsync connection is using, not necessarily
                        // databaseName.
                        using (var connection = await this.connectionFactory.OpenAsync().ConfigureAwait(false))
                        {
                            var statement3 = "SELECT PHYSICAL_NAME FROM sys.database_files WHERE type_desc = 'ROWS'";
                            return (await connection.QueryAsync<string>(statement3, commandTimeout: 0).ConfigureAwait(false)).FirstOrDefault();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            this.logger.Warn("Failed to get the database path", ex);
        }

        // Reached when the database is not found or any step above failed.
        return null;
    }

    /// <inheritdoc/>
    public async Task AttachAsync(string databaseName, string dbFileName)
    {
        try
        {
            // Expanded once here so every retry below and the log messages use the same full path.
            dbFileName = ExpandFileName(dbFileName);
            // No log file is given, so the server looks for the log based on the attached data
            // file.
            await this.CreateAsync(databaseName, dbFileName, null, "FOR ATTACH").ConfigureAwait(false);
        }
        catch (UnableOpenDatabaseException ex)
        {
            // Only UnableOpenDatabaseException triggers the retries; if the database exists
            // anyway, the attach is treated as done.
            if (await this.IsPresentAsync(databaseName).ConfigureAwait(false))
            {
                return;
            }

            try
            {
                this.logger.Warn($"Unable to attach DB {databaseName}. File: {dbFileName} Attaching with forced log rebuild", ex);
                // Second attempt forces a log rebuild; if that fails too, a plain log rebuild is
                // tried and its exception propagates to the caller.
                await this.CreateAsync(databaseName, dbFileName, null, "FOR ATTACH_FORCE_REBUILD_LOG").ConfigureAwait(false);
            }
            catch (Exception ex2)
            {
                this.logger.Warn($"Unable to attach DB {databaseName}. File: {dbFileName} Attaching with log rebuild", ex2);
                await this.CreateAsync(databaseName, dbFileName, null, "FOR ATTACH_REBUILD_LOG").ConfigureAwait(false);
            }
        }
    }

    /// <inheritdoc/>
    public Task CreateAsync(string databaseName, string dbFileName)
    {
        // With a file name the log path is derived, e.g. C:\data\Shop.mdf gives
        // C:\data\Shop_log.ldf; without one the server places both files itself.
        if (!string.IsNullOrEmpty(dbFileName))
        {
            dbFileName = ExpandFileName(dbFileName);
            var logFileName = this.DatabasePathToLogPath(dbFileName);
            return this.CreateAsync(databaseName, dbFileName, logFileName, null);
        }

        return this.CreateAsync(databaseName, null, null, null);
    }

    /// <inheritdoc/>
    public async Task DetachAsync(string databaseName)
    {
        try
        {
            using (var masterConnection = await this.connectionFactory.OpenMasterAsync().ConfigureAwait(false))
            {
                this.logger.Error("Detaching the database " + databaseName);
                try
                {
                    // SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects other sessions so the detach
                    // is not blocked; if it fails, the detach is still attempted.
                    var singleUserAlter = "ALTER DATABASE [" + EscapeIdentifier(databaseName) + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                    await masterConnection.ExecuteAsync(singleUserAlter, commandTimeout: 0).ConfigureAwait(false);
                }
                catch (Exception singleUserEx)
                {
                    this.logger.Info("Failed to set single_user", singleUserEx);
                }

                var statement = "EXEC sp_detach_db @databaseName, 'true'";
                // The name is sent as a Dapper parameter rather than spliced in; the second
                // argument is sp_detach_db's skip-checks flag, and a null name becomes an empty
                // string.
                await masterConnection.ExecuteAsync(statement, new { databaseName = databaseName ?? string.Empty }, commandTimeout: 0).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            this.logger.Error("Failed to detach the database path", ex);
            throw this.errorTranslator.Translate(ex);
        }
    }

    /// <inheritdoc/>
    public async Task DeleteAsync(string databaseName)
    {
        try
        {
            using (var masterConnection = await this.connectionFactory.OpenMasterAsync().ConfigureAwait(false))
            {
                /* Set database to single_user. Otherwise, DROP DATABASE fails while connections are active, for example when running multiple tests. */
                try
                {
                    // Failure here is only logged, e.g. when the database does not exist, because
                    // the DROP below tolerates that case.
                    var singleUserAlter = "ALTER DATABASE [" + EscapeIdentifier(databaseName) + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                    await masterConnection.ExecuteAsync(singleUserAlter, commandTimeout: 0).ConfigureAwait(false);
                }
                catch (Exception singleUserEx)
                {
                    this.logger.Warn("Failed to set single_user", singleUserEx);
                }

                this.logger.Info($"Deleting the database {databaseName}");
                /* Delete the database. */
                var statement = $"DROP DATABASE IF EXISTS [{EscapeIdentifier(databaseName)}] ";
                // IF EXISTS makes deleting a missing database succeed silently.
                await masterConnection.ExecuteAsync(statement, commandTimeout: 0).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            this.logger.Error($"Failed to delete the database {databaseName}", ex);
            throw this.errorTranslator.Translate(ex);
        }
    }

    /// <summary>
    /// Builds e.g. CREATE DATABASE [Shop] ON (NAME = N'Shop', FILENAME = N'C:\data\Shop.mdf') LOG
    /// ON (NAME = N'Shop_log', FILENAME = N'C:\data\Shop_log.ldf'); the option is appended only
    /// when a data file is given.
    /// </summary>
    private async Task CreateAsync(string databaseName, string dbFileName, string logFileName, string option)
    {
        try
        {
            using (var masterConnection = await this.connectionFactory.OpenMasterAsync().ConfigureAwait(false))
            {
                var statement = "CREATE DATABASE [" + EscapeIdentifier(databaseName) + "] ";
                if (!string.IsNullOrEmpty(dbFileName))
                {
                    // The logical file name is the data file name without extension, e.g. Shop for
                    // C:\data\Shop.mdf.
                    var dbLogicalName = Path.GetFileNameWithoutExtension(dbFileName);
                    statement += $"ON (NAME = N'{dbLogicalName.EscapeLiteral()}', FILENAME = N'{dbFileName.EscapeLiteral()}')";
                    if (!string.IsNullOrEmpty(logFileName))
                    {
                        var logLogicalName = dbLogicalName + "_log";
                        statement += $" LOG ON (NAME = N'{logLogicalName.EscapeLiteral()}', FILENAME = N'{logFileName.EscapeLiteral()}')";
                    }

                    if (!string.IsNullOrEmpty(option))
                    {
                        statement += " " + option;
                    }
                }

                // An error from CREATE goes to the outer catch and is translated; an error setting
                // the recovery model below is only logged.
                await masterConnection.ExecuteAsync(statement, commandTimeout: 0).ConfigureAwait(false);

                /* Set recovery model of the database to simple. */
                try
                {
                    this.logger.Info($"Setting recovery model on {databaseName}");
                    statement = "ALTER DATABASE [" + EscapeIdentifier(databaseName) + "] SET RECOVERY SIMPLE";
                    await masterConnection.ExecuteAsync(statement, commandTimeout: 0).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.logger.Error("Failed to set recovery model", ex);
                }
            }
        }
        catch (Exception ex)
        {
            this.logger.Error("Failed to create the database " + databaseName, ex);
            throw this.errorTranslator.Translate(ex);
        }

        // Runs after the master connection is disposed and outside the try; SetIsolationAsync
        // absorbs its own errors, so it never fails creation.
        await this.SetIsolationAsync(databaseName).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task SetIsolationAsync(string databaseName)
    {
        try
        {
            using (var masterConnection = await this.connectionFactory.OpenMasterAsync().ConfigureAwait(false))
            {
                // The ALTER is skipped when SERVERPROPERTY('EngineEdition') is 5 (Azure SQL
                // Database).
                var statement =
                    $"IF SERVERPROPERTY('EngineEdition') <> 5 BEGIN ALTER DATABASE[{EscapeIdentifier(databaseName)}] SET READ_COMMITTED_SNAPSHOT ON; END";
                await masterConnection.ExecuteAsync(statement, commandTimeout: 0).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged but not rethrown, so callers cannot tell whether snapshot
            // isolation was enabled.
            this.logger.Error("Failed to set isolation level on the database " + databaseName, ex);
        }
    }

    private static string EscapeIdentifier(string name)
    {
        // Doubling ] keeps the name inside the [ ] delimiters, e.g. a]b becomes a]]b; null stays
        // null.
        return name?.Replace("]", "]]");
    }

    private string DatabasePathToLogPath(string dbFileName)
    {
        // The caller passes the already expanded data file name.
        var logPath = Path.ChangeExtension(dbFileName, ".ldf");
        // ChangeExtension yields C:\data\Shop.ldf, and _log is inserted before .ldf to give
        // C:\data\Shop_log.ldf.
        return logPath.Insert(logPath.Length - ".ldf".Length, "_log");
    }

    private static string ExpandFileName(string fileName)
    {
        // The prefix match ignores case; the directory comes from the AppDomain "DataDirectory"
        // entry, or the application base directory when that entry is unset or empty.
        if (fileName.StartsWith("|DataDirectory|", StringComparison.OrdinalIgnoreCase))
        {
            var dataDir = AppDomain.CurrentDomain.GetData("DataDirectory") as string;
            if (string.IsNullOrEmpty(dataDir))
            {
                dataDir = AppDomain.CurrentDomain.BaseDirectory;
            }

            // The text after the prefix usually starts with a separator, which is removed so that
            // Path.Combine keeps the data directory.
            fileName = Path.Combine(dataDir, fileName.Substring("|DataDirectory|".Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        else
        {
            // Other names only have environment variables expanded, e.g. %TEMP%\Shop.mdf.
            fileName = Environment.ExpandEnvironmentVariables(fileName);
        }

        // Relative results become absolute against the current working directory.
        return Path.GetFullPath(fileName);
    }
}
