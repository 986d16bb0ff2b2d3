/*
 * Declares the SQL schema for change-history storage and the upgrade steps that bring older
 * databases up to it. InitAsync first checks whether an upgrade is in progress. If so, it
 * registers this class's numbered upgrade steps and then awaits the partition service's own
 * upgrade. After that it always declares the five tables Partitions, CheckPoints, HistoryRecords,
 * RestoreHistory and RecreateHistory on the modeler. The upgrade steps alter HistoryRecords and
 * CheckPoints in place. One step also queries Partitions through dbService and rewrites JSON in
 * the matching partition tables.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;

namespace Cyverex.ServiceManager.Backup
{
    public sealed class BackupStorageInitializer : IStorageInitializer
    {
        /// <summary>
        /// Same prefix text that the computed tableName column of Partitions writes inline.
        /// </summary>
        private const string partPrefix = "HM";
        private readonly log4net.ILog logger;
        /// <summary>
        /// Runs direct queries outside the modeler; UpgradeVersion259 uses it to read partition
        /// table names.
        /// </summary>
        private readonly IDatabaseCommands dbService;
        private readonly IPartitionService partitionService;

        public BackupStorageInitializer(log4net.ILog logger, IPartitionService partitionService, IDatabaseCommands dbService)
        {
            this.logger = logger;
            this.dbService = dbService;
            this.partitionService = partitionService;
        }

        public string Name => "Change History";

        /// <summary>
        /// Upgrade steps are registered before the table declarations, and this class's steps go in
        /// before the partition service's upgrade runs.
        /// </summary>
        public async Task InitAsync(IDatabaseModeler modeler)
        {

            if (modeler.IsUpgradeInProgress)
            {
                await UpgradeAsync(modeler);
                await partitionService.UpgradeAsync(modeler);
            }

            // One row per partition, with unique name and unique entityType.
            modeler.AddTable("Partitions")
              .SetPimaryKey("id")
              .AddIdentity("persistentId")
              .AddGuid("id", false, "newsequentialid()")
              .AddBool("builtIn", defaults: true)
              .AddName(450) /* if index needed - consider the clustered composite index */
              .AddText("entityType", 450)
              .AddComputed("tableName", "N'HM' + CAST(persistentId as nvarchar(max))")
              .AddUniqueIndex("name")
              .AddUniqueIndex("entityType")
            ;

            // Checkpoint rows carry snapshot and full-sync timestamps, with the previous values
            // kept alongside the latest ones.
            modeler.AddTable("CheckPoints")
              .SetPimaryKey("id")
              .AddIdentity("persistentId")
              .AddGuid("id", false, "newsequentialid()")
              .AddBool("builtIn", defaults: true)
              .AddText("managedSystemId", 450)
              .AddText("entityType", 450)
              .AddInt64("partitionId")
              .AddGuid("lastSnapshotId", nullable: true)
              .AddDate("lastSnapshotDateTime", false, "GETUTCDATE()")
              .AddDate("lastCompletionDateTime", nullable: true)
              .AddText("lastSnapshotState", 0x7fffffff, nullable: true)
              .AddDate("prevSnapshotDateTime", nullable: true)
              .AddGuid("prevSnapshotId", nullable: true)
              .AddInt64("collectionCount", defaults: 0)
              .AddDate("lastFullSyncDateTime", nullable: true)
              .AddDate("prevFullSyncDateTime", nullable: true)
              .AddBool("auxiliary", defaults: false)
              .AddGuid("jobId", nullable: true)
              .AddText("links", 0x7fffffff, nullable: true)
              .AddText("structProps", 0x7fffffff, nullable: true)
              .AddText("name", 256, nullable: true)
              .AddIndex("IX_CheckPoints_unique", true, "managedSystemId", "partitionId", "jobId", "name")
            ;

            // History entries store the change type, severity, initiator, audit data and target
            // location for each recorded change.
            modeler.AddTable("HistoryRecords", TableTemplate.ModelledObject, true)
              .AddBool("builtIn")
              .AddText("originalObjectPath", 0x7fffffff, nullable: true)
              .AddGuid("lastStateId", nullable: false)
              .AddCSText("originalId", 450, false)
              .AddJson()
              .AddInt("changeType")
              .AddText("targetObjectName", 450, nullable: true)
              .AddText("originatingSystemId", 450, nullable: true)
              .AddText("modifiedProperties", 0x7fffffff, nullable: true)
              .AddDate("snapshotDateTime", false, "GETUTCDATE()")
              .AddDate("createdDateTime", false, "GETUTCDATE()")
              .AddDate("lastModifiedDateTime", false, "GETUTCDATE()")
              .AddGuid("checkPointId")
              .AddGuid("managedSystemId")
              .AddInt("severity", defaults: 0)
              .AddGuid("objectId", nullable: true)
              .AddGuid("correlationId", nullable: true)
              .AddCSText("initiatorId", 450, nullable: true)
              .AddText("initiatorName", 450, nullable: true)
              .AddGuid("auditLogId", nullable: true)
              .AddInt("kind", defaults: 0)
              .AddDate("auditDateTime", nullable: true)
              .AddDate("eventDateTime", nullable: true)
              .AddText("auditCategories", 0x7fffffff, nullable: true)

              .AddText("nestedType", 450, nullable: true)

              .AddText("targetObjectLocations", 850, nullable: true)
              .AddText("targetObjectLocationIds", 850, nullable: true)

              .AddText("parameters", 0x7fffffff, nullable: true)


              .AddText("categories", 0x7fffffff, nullable: true)

              .AddInt("discoveryStatus", defaults: 0)

              .AddBool("restored", defaults: false)
              .AddInt("flags", defaults: 0)
              .AddIndex("IX_HistoryRecords_initiatorName_sys", false, "initiatorName", "managedSystemId")
              .AddIndex("targetObjectName")
              .AddIndex("changeType")
              .AddIndex("severity")
              .AddIndex("initiatorId")
              .AddIndex("correlationId")
              .AddIndex("objectId")
              .AddIndex("checkPointId")
              .AddIndex("snapshotDateTime")
              .AddIndex("createdDateTime")
              .AddIndex("eventDateTime")
              .AddIndex("lastStateId")
              .AddIndex("nestedType")
              .AddIndex("originalId")
              .AddIndex("targetObjectLocations");

            // Restore entries reuse originalId, lastStateId and changeType from history records
            // and also carry the job and record they came from.
            modeler.AddTable("RestoreHistory", TableTemplate.ModelledObject, true)
              /*linkKey*/
              .AddGuid("managedSystemId")
              .AddCSText("originalId", 450, false)
              .AddText("objectName", 450, nullable: true)
              .AddDate("createdDateTime", false, "GETUTCDATE()")
              .AddDate("lastModifiedDateTime", false, "GETUTCDATE()")
              .AddJson()
              /*snapshot*/
              .AddGuid("lastStateId", nullable: false)
              .AddInt("changeType")
              .AddText("nestedType", 450, nullable: true)
              .AddText("modifiedProperties", 0x7fffffff, nullable: true)
              .AddGuid("jobId", nullable: true)
              .AddGuid("recordId", nullable: true)
              .AddInt("kind", defaults: 0)
              .AddIndex("changeType")
              .AddIndex("createdDateTime")
              .AddIndex("lastStateId")
              .AddIndex("nestedType")
              .AddIndex("originalId");

            // The unique index means a given originalId and entityType pair can map to each
            // createdOriginalId only once.
            modeler.AddTable("RecreateHistory")
              .SetPimaryKey("id")
              .AddIdentity("persistentId")
              .AddGuid("id", false, "newsequentialid()")
              .AddBool("builtIn", defaults: true)
              .AddText("managedSystemId", 450, nullable: true)
              .AddDate("createdDateTime", false, "GETUTCDATE()")
              .AddText("entityType", 450)
              .AddGuid("lastStateId", nullable: false)
              .AddCSText("originalId", 450, false)
              .AddCSText("createdOriginalId", 450, false)
              .AddIndex("lastStateId")
              .AddIndex("createdOriginalId")
              .AddUniqueIndex("originalId", "entityType", "createdOriginalId");

        }

        /// <summary>
        /// Each step is registered under a number one higher than its method suffix. Only the 260
        /// step is asynchronous and is awaited, because it queries the database.
        /// </summary>
        private async Task UpgradeAsync(IDatabaseModeler modeler)
        {

            modeler.AddUpgrade(151, UpgradeVersion150);
            modeler.AddUpgrade(156, UpgradeVersion155);

            modeler.AddUpgrade(211, UpgradeVersion210);
            modeler.AddUpgrade(214, UpgradeVersion213);

            modeler.AddUpgrade(257, UpgradeVersion256);
            await modeler.AddUpgradeAsync(260, UpgradeVersion259);
            modeler.AddUpgrade(304, UpgradeVersion303);
            modeler.AddUpgrade(325, UpgradeVersion324);
        }

        /// <summary>
        /// The index on objectName is dropped before the rename, and a new index is built on
        /// targetObjectName afterwards.
        /// </summary>
        private void UpgradeVersion150(IDatabaseUpgrade upgrade)
        {
            upgrade.GetIndexByColumns("HistoryRecords", "objectName").Drop();
            upgrade.GetTable("HistoryRecords").RenameColumn(
              "objectName",
              "targetObjectName"
            ).AddIndex("targetObjectName");
        }

        /// <summary>
        /// Builds one CASE branch per legacy-to-current pair from MapValues. For example, a pair
        /// mapping 3 to 2 yields "WHEN severity = 3 THEN 2". Values not in the map keep their value
        /// through the ELSE branch.
        /// </summary>
        private void UpgradeVersion155(IDatabaseUpgrade upgrade)
        {
            // Keys and values are spliced into the SQL text as plain numbers, with branches joined
            // by single spaces.
            var sevMaps = string.Join(" ", EnumExtension.MapValues<Schema.Contracts.legacySeverity2, Schema.Contracts.severity>().Select(item => $"WHEN severity = {item.Key} THEN {item.Value}"));
            upgrade.GetTable("HistoryRecords").RawUpdateCommand($"severity = CASE {sevMaps} ELSE severity END");
        }

        /// <summary>
        /// Adds flags with default 0, matching the column declared in InitAsync.
        /// </summary>
        private void UpgradeVersion213(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("HistoryRecords").AddInt("flags", defaults: 0);
        }

        /// <summary>
        /// Adds the nullable parameters column of maximum length.
        /// </summary>
        private void UpgradeVersion210(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("HistoryRecords").AddText("parameters", 0x7fffffff, nullable: true);
        }

        /// <summary>
        /// The new column is backfilled from createdDateTime, so existing rows get an event time
        /// equal to their creation time instead of null.
        /// </summary>
        private void UpgradeVersion256(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("HistoryRecords").AddDate("eventDateTime", nullable: true)
              .AddIndex("eventDateTime")
              .RawUpdateCommand($"eventDateTime = createdDateTime");
        }

        /// <summary>
        /// Replaces the single-value location columns with plural ones. It then moves
        /// objectLocation to objectLocations in the JSON of every directory-object partition table.
        /// </summary>
        private async Task UpgradeVersion259(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("HistoryRecords")
              .RemoveColumn("targetObjectLocation")
              .RemoveColumn("targetObjectLocationId")
              .AddText("targetObjectLocations", 850, nullable: true)
              .AddText("targetObjectLocationIds", 850, nullable: true)
              .AddIndex("targetObjectLocations");

            // Partition tables are found from the Partitions rows for that entity type, using the
            // computed tableName.
            var partitions = await dbService.QueryAsync<string>(new Query(@"SELECT tableName FROM Partitions WHERE entityType = 'microsoft.ad.directoryObject'", "Partitions"));
            foreach (var tableName in partitions)
            {
                // Null or empty names are skipped, so no update is issued without a table name.
                if (!string.IsNullOrEmpty(tableName))
                {
                    // Wraps the existing value in a one-element array and removes the old
                    // property. For example, {"objectLocation":{"a":1}} becomes
                    // {"objectLocations":[{"a":1}]}. JSON_QUERY returns NULL for scalars, so only
                    // rows whose objectLocation is an object or array are touched.
                    upgrade.GetTable(tableName).RawUpdateCommand(@"jsonBlob = JSON_MODIFY(JSON_MODIFY(jsonBlob, '$.objectLocations', JSON_QUERY('[' + JSON_QUERY(jsonBlob, '$.objectLocation') + ']')), '$.objectLocation', NULL) WHERE JSON_QUERY(jsonBlob, '$.objectLocation') is NOT NULL");
                }
            }

        }

        /// <summary>
        /// Drops the createdDate column; createdDateTime remains.
        /// </summary>
        private void UpgradeVersion303(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("HistoryRecords").RemoveColumn("createdDate");
        }

        /// <summary>
        /// Adds checkpoint names and swaps the old index for a unique one that includes name.
        /// Checkpoints sharing system, partition and job can then coexist when their names differ.
        /// </summary>
        private void UpgradeVersion324(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("CheckPoints").AddText("name", 256, nullable: true);
            upgrade.GetIndex("CheckPoints", "IX_CheckPoints_system_partition_job").Drop();
            upgrade.AddIndex("CheckPoints", "IX_CheckPoints_unique", true,
              "managedSystemId", "partitionId", "jobId", "name");
        }
    }
}
