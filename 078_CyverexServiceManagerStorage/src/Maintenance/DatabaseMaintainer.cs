/*
 * Runs SQL Server maintenance commands: shrinking the whole database, and rebuilding or
 * reorganizing one index. Each operation builds a command request from the shared command factory
 * and logs the state before and after. For index operations it re-reads the index through the
 * schema service to log the change in fragmentation. Both index methods use one timeout rule: an
 * explicit value is used as given, otherwise the maintenance timeout from the connection settings
 * applies.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.Storage.Maintenance
{
    public class DatabaseMaintainer : IDatabaseMaintainer
    {
        private readonly IDatabaseSchema schema;
        private readonly IDatabaseCommands commands;
        private readonly IDatabaseMetadata metadata;
        private readonly IStorageAccessor maintenanceLock;
        private readonly IDatabaseMonitor databaseMonitor;
        private readonly IDatabaseConnectionService connectionService;

        private readonly ILog logger;

        public DatabaseMaintainer(
            IDatabaseCommands commands,
            IDatabaseMetadata metadata,
            IStorageAccessor maintenanceLock,
            IDatabaseMonitor databaseMonitor,
            IDatabaseSchema schema,
            IDatabaseConnectionService connectionService,
            ILog logger)
        {
            this.logger = logger;
            this.commands = commands;
            this.metadata = metadata;
            this.schema = schema;
            this.maintenanceLock = maintenanceLock;
            this.databaseMonitor = databaseMonitor;
            this.connectionService = connectionService;
        }

        /// <summary>
        /// GetValueOrDefault turns a null timeout into 0, so unlike the index methods this one
        /// never uses the configured maintenance timeout. The size is read before and after so the
        /// log shows the effect.
        /// </summary>
        public async Task CompactAsync(int? timeoutSeconds = 0)
        {
            try
            {
                DatabaseSize size = await this.metadata.GetDatabaseSizeAsync();
                this.logger.Warn("Shrinking database. Size: " + SizeExtension.FormatSize(size.RowsAllocated)
                    + " MB");

                // The argument 0 makes DBCC SHRINKDATABASE act on the connection's current
                // database.
                await this.commands.CreateCommandRequest().ExecuteAsync(
                    "DBCC SHRINKDATABASE(0)",
                    timeout: timeoutSeconds.GetValueOrDefault(),
                    targetName: "Database size");

                size = await this.metadata.GetDatabaseSizeAsync();
                this.logger.Warn("Database shrinked. Size: " + SizeExtension.FormatSize(size.RowsAllocated));
            }
            catch (Exception e)
            {
                // The failure is logged and rethrown unchanged, so callers still receive the
                // original exception.
                this.logger.Warn("Failed to shrink the database: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Optionally frees sleeping sessions, then tries an online rebuild. If that fails for any
        /// reason other than cancellation or timeout, it rebuilds the same index offline.
        /// </summary>
        public async Task RebuildIndexAsync(IndexInfo index, bool closeSessions, int? timeoutSeconds)
        {
            ICommandRequest request = this.commands.CreateCommandRequest();
            // Closing sessions is best effort: a failure is only logged and the rebuild still goes
            // ahead.
            try
            {
                if (closeSessions)
                {
                    await this.databaseMonitor.CloseSleepingSessionsAsync();
                }
            }
            catch (Exception e)
            {
                this.logger.Warn("Failed to close sessions: " + e.Message);
            }

            this.logger.Warn($"Rebuilding index {index.Name} on {index.TableName} Rows: {index.RecordCount} "
                + $"Frg: {index.Fragmentation}%");

            // The index and table names go into the statement text as given. The same base text
            // serves both the online attempt and the offline fallback.
            string rebuildCommand = $"ALTER INDEX {index.Name} ON {index.TableName} REBUILD";
            try
            {
                await request.ExecuteAsync(
                    rebuildCommand + " WITH (ONLINE = ON)",
                    timeout: this.GetCommandTimeout(timeoutSeconds),
                    targetName: index.Name);
            }
            catch (Exception e)
            {
                this.logger.Warn($"Failed to perform online index rebuild for {index.Name} on {index.TableName}: "
                    + e.Message);
                // Cancellation and timeouts propagate instead of starting a second, offline
                // rebuild.
                if (e is OperationCanceledException || e is TimeoutException)
                {
                    throw;
                }

                // The offline retry reuses the same request object. If it fails too, that
                // exception reaches the caller.
                await request.ExecuteAsync(
                    rebuildCommand,
                    timeout: this.GetCommandTimeout(timeoutSeconds),
                    targetName: index.Name);
            }

            // The index is fetched again by object and index id. The log then compares the
            // caller's snapshot with the current fragmentation, e.g. 40% > 2%.
            IndexInfo refreshed = await this.schema.GetIndexByIdAsync(index.ObjectId, index.IndexId);
            this.logger.Warn($"Index {index.Name} rebuilt Frg: {index.Fragmentation}% > "
                + $"{refreshed.Fragmentation}%");
        }

        /// <summary>
        /// Reorganizes one index, with no session handling and no fallback. Command failures
        /// propagate to the caller.
        /// </summary>
        public async Task ReorganizeIndexAsync(IndexInfo index, int? timeoutSeconds)
        {
            ICommandRequest request = this.commands.CreateCommandRequest();

            this.logger.Warn($"Reorganizing index {index.Name} on {index.TableName} "
                + $"Frg: {index.Fragmentation}%");

            await request.ExecuteAsync(
                $"ALTER INDEX {index.Name} ON {index.TableName} REORGANIZE",
                timeout: this.GetCommandTimeout(timeoutSeconds),
                targetName: index.Name);

            IndexInfo refreshed = await this.schema.GetIndexByIdAsync(index.ObjectId, index.IndexId);
            this.logger.Warn($"Index {index.Name} reorganized Frg: {index.Fragmentation}% > "
                + $"{refreshed.Fragmentation}%");
        }

        /// <summary>
        /// An explicit value wins even when it is 0; only null reads the setting. For example, null
        /// with a setting of 600 gives 600, and 30 gives 30.
        /// </summary>
        private int GetCommandTimeout(int? timeoutSeconds) =>
            timeoutSeconds ?? this.connectionService.GetSettings().MaintenanceCommandTimeout;
    }
}
