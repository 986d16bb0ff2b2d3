/*
 * Declares the database schema for jobs, their run history, action history, execution messages and
 * job settings through an IDatabaseModeler. InitAsync first checks whether the modeler reports an
 * upgrade in progress; if so, it registers a list of versioned migration callbacks. It then
 * declares each table with its columns, computed columns and indexes. Each migration receives an
 * IDatabaseUpgrade and chains column, index and raw UPDATE steps, and its registered version key
 * is always one above the number in its method name. JobHistory, ActionHistory and Messages share
 * a slash-separated executionPath of GUIDs, from which a parent id and a full path are derived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using ActionHistory = Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.actionRecord;
using EntityRecord = Cyverex.ServiceManager.Schema.Contracts.Models.entity;
using Job = Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.job;
using JobHistory = Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.jobRecord;
using JobRecord = Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.jobRecord;
using Message = Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.executionMessage;
using Settings = Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.jobSettings;

namespace Cyverex.ServiceManager.Jobs
{
    /// <summary>
    /// Storage initializer for the job tables. Its only instance state is the injected logger, so
    /// nothing about the schema is kept between calls to InitAsync.
    /// </summary>
    public sealed class JobStorageInitializer : IStorageInitializer
    {
        private readonly ILog logger;

        public JobStorageInitializer(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Fixed identifier for this initializer. It is a separate literal from the "Jobs" table
        /// name, so changing one does not change the other.
        /// </summary>
        public string Name => "Jobs";

        #region init

        /// <summary>
        /// Migrations are registered before any table is declared. UpgradeAsync only registers
        /// callbacks and returns a completed task, so this method finishes synchronously even
        /// though it is async.
        /// </summary>
        public async Task InitAsync(IDatabaseModeler modeler)
        {
            // Runs only when the modeler reports an upgrade in progress. On a database that is not
            // being upgraded, no migration steps are registered at all.
            if (modeler.IsUpgradeInProgress) await UpgradeAsync(modeler);

            // Job definitions. schedule and actions are unbounded text. The configured flag passes
            // true as its default, executionState passes 2, and the other flags and counters pass
            // false or 0. The unique index on name means two jobs cannot share a name.
            modeler.AddTable("Jobs", TableTemplate.DirectoryObject)
                .AddText("schedule", int.MaxValue)
                .AddText("actions", int.MaxValue)
                .AddBool("configured", false, true)
                .AddBool("deleteOnCompletion", false, false)
                .AddBool("concurrentRunsAllowed", false, false)
                .AddBool("trackIdleRunHistory", false, false)
                .AddText("targetName", 450)
                .AddInt("executionState", false, 2)
                .AddInt("lastExecutionResult", false, 0)
                .AddDate("lastRunDateTime")
                .AddDate("lastCompletionDateTime")
                .AddGuid("lastInstanceId", true, null)
                .AddBinary("executionStats", int.MaxValue)
                .AddGuid("masterJobId", true, null)
                .AddUniqueIndex(nameof(JobRecord.name).Camelize());

            // Run records. parentId takes the text after the last slash in executionPath. For
            // "ab/cd", len is 5, charindex of '/' in the reversed "dc/ba" is 3, and the start is
            // 5-3+2=4, giving "cd". With no slash, the whole path is cast. A segment that is not a
            // GUID makes the cast fail. fullExecutionPath is id alone when executionPath is NULL,
            // otherwise executionPath + '/' + id, cut to 450 characters. So a row whose
            // executionPath equals another row's fullExecutionPath gets that row's id as parentId.
            modeler.AddTable("JobHistory", TableTemplate.DirectoryObject)
                .AddDate("startedDateTime")
                .AddDate("stoppedDateTime")
                .AddInt("executionState", false, 0)
                .AddInt("executionResult", false, 0)
                .AddText("actionResults", int.MaxValue)
                .AddCSText("originalId", 450, false)
                .AddBool("idleRun", true, null)
                .AddInt("runMode", false, 0)
                .AddInt("executionCount")
                .AddText("sourceRuleObjectType", 450)
                .AddText("executionPath", 450)
                .AddInt("executionDepth", false, 0)
                .AddGuid(nameof(JobRecord.sourceRuleId).Camelize(), false, null)
                .AddText("parameters", int.MaxValue)
                .AddComputed(nameof(JobRecord.parentId).Camelize(), @$"cast(case when charindex('/',[{nameof(JobRecord.executionPath).Camelize()}])>(0) then substring([{nameof(JobRecord.executionPath).Camelize()}],(len([{nameof(JobRecord.executionPath).Camelize()}])-charindex('/',reverse([{nameof(JobRecord.executionPath).Camelize()}])))+(2),len([{nameof(JobRecord.executionPath).Camelize()}])) else [{nameof(JobRecord.executionPath).Camelize()}] end as UNIQUEIDENTIFIER)")
                .AddComputed(nameof(JobRecord.fullExecutionPath).Camelize(), @$"(CONVERT([nvarchar](450),case when [{nameof(JobRecord.executionPath).Camelize()}] IS NULL then CONVERT([nvarchar](max),[{nameof(JobRecord.id).Camelize()}]) else ([{nameof(JobRecord.executionPath).Camelize()}]+'/')+CONVERT([nvarchar](max),[{nameof(JobRecord.id).Camelize()}]) end))")
                .AddIndex(nameof(JobRecord.executionPath).Camelize())
                .AddIndex(nameof(JobRecord.executionDepth).Camelize())
                .AddIndex(nameof(JobRecord.parentId).Camelize())
                .AddIndex(nameof(JobRecord.fullExecutionPath).Camelize());

            // Covering index keyed on sourceRuleId, so rule lookups can read the included columns
            // without reading the table. nameof on the alias yields "JobHistory", so the name is
            // IX_JobHistory_ruleId, the same name UpgradeVersion358 drops and recreates. The
            // include list leaves out actionResults and parameters.
            modeler.AddIndex("JobHistory", $"IX_{nameof(JobHistory)}_ruleId", false, nameof(JobRecord.sourceRuleId).Camelize())
                .Include(nameof(JobRecord.categories).Camelize(), nameof(JobRecord.createdDateTime).Camelize(), nameof(JobRecord.description).Camelize(), nameof(JobRecord.disabled).Camelize(), nameof(JobRecord.executionCount).Camelize(), nameof(JobRecord.executionResult).Camelize(), nameof(JobRecord.executionState).Camelize(), nameof(JobRecord.id).Camelize(), nameof(JobRecord.idleRun).Camelize(), nameof(JobRecord.lastModifiedDateTime).Camelize(), nameof(JobRecord.name).Camelize(), nameof(JobRecord.originalId).Camelize(), nameof(JobRecord.runMode).Camelize(), nameof(JobRecord.startedDateTime).Camelize(), nameof(JobRecord.stoppedDateTime).Camelize(), nameof(EntityRecord.builtIn).Camelize(), nameof(JobRecord.executionPath).Camelize(), nameof(JobRecord.executionDepth).Camelize());

            // Per-action run records, using the same executionPath, parentId and fullExecutionPath
            // scheme as JobHistory. preservedPerformanceCounters is declared as binary, matching
            // UpgradeVersion202. executionOrder defaults to 0.
            modeler.AddTable("ActionHistory", TableTemplate.DirectoryObject)
                .AddDate("startedDateTime")
                .AddDate("stoppedDateTime")
                .AddInt("executionState", false, 0)
                .AddInt("executionResult", false, 0)
                .AddText("actionResult", int.MaxValue)
                .AddText("executionPath", 450)
                .AddInt("executionDepth", false, 0)
                .AddInt("executionCount")
                .AddComputed(nameof(JobRecord.parentId).Camelize(), @$"cast(case when charindex('/',[{nameof(JobRecord.executionPath).Camelize()}])>(0) then substring([{nameof(JobRecord.executionPath).Camelize()}],(len([{nameof(JobRecord.executionPath).Camelize()}])-charindex('/',reverse([{nameof(JobRecord.executionPath).Camelize()}])))+(2),len([{nameof(JobRecord.executionPath).Camelize()}])) else [{nameof(JobRecord.executionPath).Camelize()}] end as UNIQUEIDENTIFIER)")
                .AddComputed(nameof(JobRecord.fullExecutionPath).Camelize(), @$"(CONVERT([nvarchar](450),case when [{nameof(JobRecord.executionPath).Camelize()}] IS NULL then CONVERT([nvarchar](max),[{nameof(JobRecord.id).Camelize()}]) else ([{nameof(JobRecord.executionPath).Camelize()}]+'/')+CONVERT([nvarchar](max),[{nameof(JobRecord.id).Camelize()}]) end))")
                .AddBool("idleRun", true, null)
                .AddInt("runMode", false, 0)
                .AddGuid(nameof(JobRecord.sourceRuleId).Camelize())
                .AddBinary("preservedPerformanceCounters", int.MaxValue)
                .AddIndex(nameof(JobRecord.executionPath).Camelize())
                .AddIndex(nameof(JobRecord.executionDepth).Camelize())
                .AddIndex(nameof(JobRecord.parentId).Camelize())
                .AddIndex(nameof(JobRecord.fullExecutionPath).Camelize())
                .AddInt("executionOrder", false, 0);

            // Unnamed index on sourceRuleId that carries only id, the same index UpgradeVersion172
            // adds.
            modeler.AddIndex("ActionHistory", false, nameof(JobRecord.sourceRuleId).Camelize())
                .Include(nameof(JobRecord.id).Camelize());

            // Uses the Base template rather than DirectoryObject, so it declares createdDateTime
            // and lastModifiedDateTime itself. parentId is a stored GUID column here, not a
            // computed one, matching the layout UpgradeVersion356 produces. The column store is
            // added before the row indexes, in the same order as that upgrade.
            modeler.AddTable("Messages", TableTemplate.Base)
                .AddDate("createdDateTime", false)
                .AddDate("lastModifiedDateTime")
                .AddText("categories", int.MaxValue)
                .AddText("errors", int.MaxValue)
                .AddText("source", int.MaxValue)
                .AddText("target", int.MaxValue)
                .AddText("message", int.MaxValue)
                .AddInt("severity", false, 0)
                .AddText("host", int.MaxValue)
                .AddText("executionPath", 450)
                .AddInt("executionDepth")
                .AddText("parameters", int.MaxValue)
                .AddText("resourceId", 450)
                .AddGuid(nameof(Message.targetId).Camelize())
                .AddGuid(nameof(Message.parentId).Camelize())
                .AddColumnStore()
                .AddIndex(nameof(Message.executionPath).Camelize())
                .AddIndex(nameof(Message.executionDepth).Camelize())
                .AddIndex(nameof(Message.severity).Camelize())
                .AddIndex(nameof(Message.targetId).Camelize())
                .AddIndex(nameof(Message.parentId).Camelize());

            // The unique index spans name and jobId, so one setting name can appear once per job,
            // while different jobs can reuse the same name.
            modeler.AddTable("JobSettings", TableTemplate.DirectoryObject)
                .AddGuid(nameof(Settings.jobId).Camelize())
                .AddUniqueIndex(nameof(Settings.name).Camelize(), nameof(Settings.jobId).Camelize());
        }

        #endregion
        #region upgrades

        /// <summary>
        /// Each call pairs a target version key with the method that produces it, listed in
        /// ascending key order. Nothing runs here; the modeler decides when the callbacks are
        /// invoked. A new step is added by registering a key above 387 with its method.
        /// </summary>
        private Task UpgradeAsync(IDatabaseModeler modeler)
        {
            modeler.AddUpgrade(119, UpgradeVersion118);
            modeler.AddUpgrade(141, UpgradeVersion140);
            modeler.AddUpgrade(151, UpgradeVersion150);
            modeler.AddUpgrade(154, UpgradeVersion153);
            modeler.AddUpgrade(155, UpgradeVersion154);
            modeler.AddUpgrade(156, UpgradeVersion155);
            modeler.AddUpgrade(160, UpgradeVersion159);
            modeler.AddUpgrade(163, UpgradeVersion162);
            modeler.AddUpgrade(173, UpgradeVersion172);
            modeler.AddUpgrade(174, UpgradeVersion173);
            modeler.AddUpgrade(201, UpgradeVersion200);
            modeler.AddUpgrade(203, UpgradeVersion202);
            modeler.AddUpgrade(208, UpgradeVersion207);
            modeler.AddUpgrade(330, UpgradeVersion329);
            modeler.AddUpgrade(352, UpgradeVersion351);
            modeler.AddUpgrade(357, UpgradeVersion356);
            modeler.AddUpgrade(359, UpgradeVersion358);
            modeler.AddUpgrade(362, UpgradeVersion361);
            modeler.AddUpgrade(364, UpgradeVersion363);
            modeler.AddUpgrade(371, UpgradeVersion370);
            modeler.AddUpgrade(387, UpgradeVersion386);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Both updates are guarded by a callback that checks whether the legacy type column on
        /// Jobs can still be queried. Rows with type 7 get a new objectType and a cleared jsonBlob;
        /// rows with type 9 only have jsonBlob cleared.
        /// </summary>
        private void UpgradeVersion118(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Jobs")
                .RawUpdateCommand("objectType = 'cyverex.graph.retentionJob', jsonBlob = NULL WHERE type = 7", () => upgrade.Conditions.CanQueryColumn("Jobs", "type"))
                .RawUpdateCommand("jsonBlob = NULL WHERE type = 9", () => upgrade.Conditions.CanQueryColumn("Jobs", "type"));
        }

        /// <summary>
        /// Renames rather than drops, so the existing ActionHistory message data stays under
        /// legacyMessages.
        /// </summary>
        private void UpgradeVersion140(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("ActionHistory").RenameColumn("messages", "legacyMessages");
        }

        /// <summary>
        /// Replaces the integer type column on JobHistory and Jobs with objectType strings. Every
        /// command that reads type is chained before the type column is removed, because once it is
        /// gone the guards would fail and the UPDATE text could not run.
        /// </summary>
        private void UpgradeVersion150(IDatabaseUpgrade upgrade)
        {
            // Legacy type codes mapped to object type strings. Codes 3, 4 and 6 all map to the
            // rollback job type. Rows whose code is not a key here are left with a NULL
            // sourceRuleObjectType.
            var typeMap = new Dictionary<int, string>()
            {
                { 0, "cyverex.graph.job" },
                { 1, "cyverex.graph.microsoft365DataCollectionJob" },
                { 2, "cyverex.graph.activeDirectoryDataCollectionJob" },
                { 3, "cyverex.graph.rollbackJob" },
                { 4, "cyverex.graph.rollbackJob" },
                { 5, "cyverex.graph.eventCollectionJob" },
                { 6, "cyverex.graph.rollbackJob" },
                { 7, "cyverex.graph.retentionJob" },
                { 8, "cyverex.graph.dataCollectionJob" },
                { 9, "cyverex.graph.maintenanceJob" },
                { 10, "cyverex.graph.storageConfigurationJob" },
                { 11, "cyverex.graph.reportingJob" },
                { 12, "cyverex.graph.exportJob" },
                { 14, "cyverex.graph.alertingJob" },
                { 15, "cyverex.graph.singleDomainControllerBackupJob" },
                { 16, "cyverex.graph.singleDomainControllerRestoreJob" },
                { 17, "cyverex.graph.backupDiscoveryJob" }
            };

            var history = upgrade.GetTable("JobHistory")
                .AddText("sourceRuleObjectType", 450);

            foreach (var typePair in typeMap)
            {
                // The quoted column names are inserted as literals. For the pair with key 12, the
                // command reads sourceRuleObjectType = '<value for 12>' where type = 12. Each
                // update is guarded on JobHistory.type still existing.
                history.RawUpdateCommand($"{"sourceRuleObjectType"} = '{typePair.Value}' where {"type"} = {typePair.Key}",
                    () => upgrade.Conditions.CanQueryColumn("JobHistory", "type"));
            }

            // The existing parentId index is dropped here. A replacement with a wide include list
            // is created below only if parentId is still queryable at that point.
            upgrade.GetIndexByColumns("JobHistory", "parentId").Drop();

            // Constraints on type, such as a default, are removed first, because SQL Server
            // refuses to drop a column that a constraint still depends on.
            history.RemoveColumnContraints("type")
                .RemoveColumn("type");

            // Unlike the lambda guards, this condition is evaluated immediately while the upgrade
            // method runs, not when a command executes.
            if (upgrade.Conditions.CanQueryColumn("JobHistory", "parentId"))
            {
                upgrade.AddIndex("JobHistory", false, "parentId")
                    .Include(nameof(JobRecord.actionResults).Camelize(), nameof(JobRecord.categories).Camelize(), nameof(JobRecord.createdDateTime).Camelize(), nameof(JobRecord.description).Camelize(), nameof(JobRecord.disabled).Camelize(), nameof(JobRecord.executionCount).Camelize(), nameof(JobRecord.executionResult).Camelize(), nameof(JobRecord.executionState).Camelize(), nameof(JobRecord.id).Camelize(), nameof(JobRecord.idleRun).Camelize(), nameof(JobRecord.lastModifiedDateTime).Camelize(), nameof(JobRecord.name).Camelize(), nameof(JobRecord.originalId).Camelize(), nameof(JobRecord.runMode).Camelize(), nameof(JobRecord.startedDateTime).Camelize(), nameof(JobRecord.stoppedDateTime).Camelize(), nameof(EntityRecord.builtIn).Camelize());
            }

            // Only job codes 1 and 2 are moved onto the Jobs row itself.
            var typeMap2 = new Dictionary<int, string>()
            {
                { 1, "cyverex.graph.microsoft365DataCollectionJob" },
                { 2, "cyverex.graph.activeDirectoryDataCollectionJob" }
            };

            var jobs = upgrade.GetTable("Jobs");

            // Move type to objectType
            foreach (var typePair in typeMap2)
            {
                // Writes the same string to the objectType column and to $.objectType inside
                // jsonBlob through JSON_MODIFY, so the column and the stored JSON agree.
                jobs.RawUpdateCommand($"{"objectType"} = '{typePair.Value}', {"jsonBlob"} = JSON_MODIFY({"jsonBlob"}, '$.{"objectType"}', '{typePair.Value}') where {"type"} = {typePair.Key}",
                    () => upgrade.Conditions.CanQueryColumn("Jobs", "type"));
            }

            // Renames from old objectType strings to new ones. These commands read objectType, not
            // type, so they carry no guard and run on every upgrade that reaches this step.
            var typeMap3 = new Dictionary<string, string>()
            {
                { "cyverex.graph.restoreJob", "cyverex.graph.rollbackJob" },
                { "cyverex.graph.auditJob", "cyverex.graph.eventCollectionJob" },
                { "cyverex.graph.backupJob", "cyverex.graph.dataCollectionJob" },
            };

            foreach (var typePair in typeMap3)
            {
                jobs.RawUpdateCommand($"{"objectType"} = '{typePair.Value}', {"jsonBlob"} = JSON_MODIFY({"jsonBlob"}, '$.{"objectType"}', '{typePair.Value}') where {"objectType"} = '{typePair.Key}'");
            }

            // Removed only after every type-based update on Jobs has been chained.
            jobs.RemoveColumnContraints("type")
                .RemoveColumn("type");
        }

        /// <summary>
        /// Moves ActionHistory and JobHistory from master, executor and parent id columns to the
        /// executionPath scheme. Indexes on the columns being removed or renamed are dropped first,
        /// because SQL Server will not drop a column that an index still uses.
        /// </summary>
        private void UpgradeVersion153(IDatabaseUpgrade upgrade)
        {
            upgrade.GetIndexByColumns("ActionHistory", "jobInstanceId").Drop();
            upgrade.GetIndexByColumns("ActionHistory", "masterId").Drop();
            upgrade.GetIndexByColumns("ActionHistory", "executorId").Drop();
            upgrade.GetIndexByColumns("ActionHistory", "parentId").Drop();

            // The chain order matters. executionPath is filled from parentId before parentId is
            // removed. Every existing row gets depth 1. The created and lastModified dates copy
            // startedDateTime only where that value is not NULL. The path and depth indexes are
            // added last.
            upgrade.GetTable("ActionHistory")
                .AddDate("createdDateTime")
                .AddDate("lastModifiedDateTime")
                .AddText("description", int.MaxValue)
                .AddBool("disabled", false, false)
                .AddText("categories", int.MaxValue)
                .AddBool("idleRun", true, null)
                .AddInt("runMode", false, 0)
                .AddGuid(nameof(JobRecord.sourceRuleId).Camelize())
                .AddText("executionPath", 450)
                .AddInt("executionDepth", false, 0)
                .RawUpdateCommand($"[executionPath] = convert(nvarchar(450), parentId)",
                    () => upgrade.Conditions.CanQueryColumn("ActionHistory", "parentId"))
                .RawUpdateCommand($"[executionDepth] = 1")
                .RawUpdateCommand($"[createdDateTime] = [startedDateTime] WHERE startedDateTime IS NOT NULL")
                .RawUpdateCommand($"[lastModifiedDateTime] = [startedDateTime] WHERE startedDateTime IS NOT NULL")
                .RemoveColumn("masterId")
                .RemoveColumn("executorId")
                .RemoveColumn("parentId")
                .AddIndex(nameof(JobRecord.executionPath).Camelize())
                .AddIndex(nameof(JobRecord.executionDepth).Camelize());

            // Frees the JobHistory columns from their indexes before the rename and removals
            // below.
            upgrade.GetIndexByColumns("JobHistory", "jobId").Drop();
            upgrade.GetIndexByColumns("JobHistory", "parentId").Drop();
            upgrade.GetIndexByColumns("JobHistory", "masterId").Drop();
            upgrade.GetIndexByColumns("JobHistory", "executorId").Drop();

            // Renaming parentId to sourceRuleId keeps the old parent values as rule ids. The
            // severity column has its constraints removed before the column itself is dropped.
            upgrade.GetTable("JobHistory")
                .RemoveColumn("masterId")
                .RemoveColumn("executorId")
                .RemoveColumnContraints("severity")
                .RemoveColumn("severity")
                .AddText("executionPath", 450)
                .AddInt("executionDepth", false, 0)
                .RenameColumn("parentId", nameof(JobRecord.sourceRuleId).Camelize())
                .AddIndex(nameof(JobRecord.executionPath).Camelize())
                .AddIndex(nameof(JobRecord.executionDepth).Camelize());

            // The first form of IX_JobHistory_ruleId, which also includes actionResults.
            // UpgradeVersion358 later rebuilds it without that column.
            upgrade.AddIndex("JobHistory", $"IX_{nameof(JobHistory)}_ruleId", false, nameof(JobRecord.sourceRuleId).Camelize())
                .Include(nameof(JobRecord.actionResults).Camelize(), nameof(JobRecord.categories).Camelize(), nameof(JobRecord.createdDateTime).Camelize(), nameof(JobRecord.description).Camelize(), nameof(JobRecord.disabled).Camelize(), nameof(JobRecord.executionCount).Camelize(), nameof(JobRecord.executionResult).Camelize(), nameof(JobRecord.executionState).Camelize(), nameof(JobRecord.id).Camelize(), nameof(JobRecord.idleRun).Camelize(), nameof(JobRecord.lastModifiedDateTime).Camelize(), nameof(JobRecord.name).Camelize(), nameof(JobRecord.originalId).Camelize(), nameof(JobRecord.runMode).Camelize(), nameof(JobRecord.startedDateTime).Camelize(), nameof(JobRecord.stoppedDateTime).Camelize(), nameof(EntityRecord.builtIn).Camelize(), nameof(JobRecord.executionPath).Camelize(), nameof(JobRecord.executionDepth).Camelize());
        }

        /// <summary>
        /// Adds an unbounded parameters text column to JobHistory.
        /// </summary>
        private void UpgradeVersion154(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("JobHistory")
                .AddText("parameters", int.MaxValue);
        }

        /// <summary>
        /// Builds one WHEN clause per pair that MapValues yields. A pair with Key k and Value v
        /// becomes "WHEN severity = k THEN v", and ELSE keeps any unmapped value. A single CASE in
        /// one UPDATE tests every row's original value, so a value that is remapped cannot be
        /// remapped again by a later pair.
        /// </summary>
        private void UpgradeVersion155(IDatabaseUpgrade upgrade)
        {
            var caseStr = string.Join(" ", Common.Contracts.Extensions.EnumExtension.MapValues<legacySeverity2, severity>()
                .Select(item => $"WHEN {"severity"} = {item.Key} THEN {item.Value}"));
            upgrade.GetTable("Messages").RawUpdateCommand($"{"severity"} = CASE {caseStr} ELSE {"severity"} END");
        }

        /// <summary>
        /// Adds categories, target and lastModifiedDateTime to Messages.
        /// </summary>
        private void UpgradeVersion159(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Messages")
                .AddText("categories", int.MaxValue)
                .AddText("target", int.MaxValue)
                .AddDate("lastModifiedDateTime");
        }

        /// <summary>
        /// Adds an integer version column to Jobs, with 0 passed as its default.
        /// </summary>
        private void UpgradeVersion162(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Jobs")
                .AddInt("version", false, 0);
        }

        /// <summary>
        /// Same unnamed sourceRuleId index, including id, that InitAsync declares on ActionHistory.
        /// </summary>
        private void UpgradeVersion172(IDatabaseUpgrade upgrade)
        {
            upgrade.AddIndex("ActionHistory", false, nameof(JobRecord.sourceRuleId).Camelize()).Include(nameof(JobRecord.id).Camelize());
        }

        /// <summary>
        /// Adds targetId and indexes it together with severity, which supports filtering messages
        /// by target or by severity level.
        /// </summary>
        private void UpgradeVersion173(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Messages")
                .AddGuid(nameof(Message.targetId).Camelize())
                .AddIndex(nameof(Message.severity).Camelize())
                .AddIndex(nameof(Message.targetId).Camelize());
        }

        /// <summary>
        /// Adds preservedPerformanceCounters as text. UpgradeVersion202 replaces it with a binary
        /// column.
        /// </summary>
        private void UpgradeVersion200(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("ActionHistory")
                .AddText("preservedPerformanceCounters", int.MaxValue);
        }

        /// <summary>
        /// The column is removed and then re-added as binary, so any values already stored in it
        /// are discarded rather than converted.
        /// </summary>
        private void UpgradeVersion202(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("ActionHistory")
                .RemoveColumn("preservedPerformanceCounters")
                .AddBinary("preservedPerformanceCounters", int.MaxValue);
        }

        /// <summary>
        /// Adds the derived parentId column to all three path-bearing tables, and fullExecutionPath
        /// to JobHistory and ActionHistory. Each is indexed right after it is added. The
        /// expressions follow the same slash-splitting rule traced in InitAsync.
        /// </summary>
        private void UpgradeVersion207(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Messages").AddComputed(nameof(JobRecord.parentId).Camelize(), @$"cast(case when charindex('/',[{nameof(JobRecord.executionPath).Camelize()}])>(0) then substring([{nameof(JobRecord.executionPath).Camelize()}],(len([{nameof(JobRecord.executionPath).Camelize()}])-charindex('/',reverse([{nameof(JobRecord.executionPath).Camelize()}])))+(2),len([{nameof(JobRecord.executionPath).Camelize()}])) else [{nameof(JobRecord.executionPath).Camelize()}] end as UNIQUEIDENTIFIER)")
                .AddIndex(nameof(JobRecord.parentId).Camelize());
            upgrade.GetTable("JobHistory").AddComputed(nameof(JobRecord.parentId).Camelize(), @$"cast(case when charindex('/',[{nameof(JobRecord.executionPath).Camelize()}])>(0) then substring([{nameof(JobRecord.executionPath).Camelize()}],(len([{nameof(JobRecord.executionPath).Camelize()}])-charindex('/',reverse([{nameof(JobRecord.executionPath).Camelize()}])))+(2),len([{nameof(JobRecord.executionPath).Camelize()}])) else [{nameof(JobRecord.executionPath).Camelize()}] end as UNIQUEIDENTIFIER)")
                .AddIndex(nameof(JobRecord.parentId).Camelize()).AddComputed(nameof(JobRecord.fullExecutionPath).Camelize(), @$"CONVERT([nvarchar](450),case when[{nameof(JobRecord.executionPath).Camelize()}] IS NULL then CONVERT([nvarchar](max),[{nameof(JobRecord.id).Camelize()}]) else ([{nameof(JobRecord.executionPath).Camelize()}] + '/') + CONVERT([nvarchar](max),[{nameof(JobRecord.id).Camelize()}]) end)")
                .AddIndex(nameof(JobRecord.fullExecutionPath).Camelize());
            upgrade.GetTable("ActionHistory")
                .AddComputed(nameof(JobRecord.parentId).Camelize(), @$"cast(case when charindex('/',[{nameof(JobRecord.executionPath).Camelize()}])>(0) then substring([{nameof(JobRecord.executionPath).Camelize()}],(len([{nameof(JobRecord.executionPath).Camelize()}])-charindex('/',reverse([{nameof(JobRecord.executionPath).Camelize()}])))+(2),len([{nameof(JobRecord.executionPath).Camelize()}])) else [{nameof(JobRecord.executionPath).Camelize()}] end as UNIQUEIDENTIFIER)")
                .AddIndex(nameof(JobRecord.parentId).Camelize())
                .AddComputed(nameof(JobRecord.fullExecutionPath).Camelize(), @$"(CONVERT([nvarchar](450),case when [{nameof(JobRecord.executionPath).Camelize()}] IS NULL then CONVERT([nvarchar](max),[{nameof(JobRecord.id).Camelize()}]) else ([{nameof(JobRecord.executionPath).Camelize()}] + '/') + CONVERT([nvarchar](max),[{nameof(JobRecord.id).Camelize()}]) end))")
                .AddIndex(nameof(JobRecord.fullExecutionPath).Camelize());
        }

        /// <summary>
        /// Adds the binary executionStats column to Jobs.
        /// </summary>
        private void UpgradeVersion329(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Jobs")
                .AddBinary(nameof(Job.executionStats).Camelize(), int.MaxValue);
        }

        /// <summary>
        /// Adds the unbounded originalTemplate text column to Jobs.
        /// </summary>
        private void UpgradeVersion351(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Jobs")
                .AddText("originalTemplate", int.MaxValue);

            upgrade.GetIndex("JobHistory", $"IX_ActionHistory_fullExecutionPath").Drop();
        }
        /// <summary>
        /// Renames a settings object type in the objectType column only; UpgradeVersion363 brings
        /// jsonBlob in line. For Messages, the computed parentId becomes a stored GUID. The index
        /// is dropped, the column is recreated and indexed, and it is filled with the same
        /// last-segment expression. After this, parentId no longer follows later changes to
        /// executionPath. The column store is added last.
        /// </summary>
        private void UpgradeVersion356(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("JobSettings")   
                .RawUpdateCommand("objectType = 'cyverex.graph.azureRecoverySiteSettings' WHERE objectType = 'cyverex.graph.recoverySiteSettings'");

            upgrade.GetIndexByColumns("Messages", "parentId").Drop();
            upgrade.GetTable("Messages")
                .RemoveColumn(nameof(Message.parentId).Camelize())
                .AddGuid(nameof(Message.parentId).Camelize())
                .AddIndex(nameof(Message.parentId).Camelize())     
                .RawUpdateCommand(@$"{nameof(Message.parentId).Camelize()} = cast(case when charindex('/',[{nameof(Message.executionPath).Camelize()}])>(0) then substring([{nameof(Message.executionPath).Camelize()}],(len([{nameof(Message.executionPath).Camelize()}])-charindex('/',reverse([{nameof(Message.executionPath).Camelize()}])))+(2),len([{nameof(Message.executionPath).Camelize()}])) else [{nameof(Message.executionPath).Camelize()}] end as UNIQUEIDENTIFIER)")
                .AddColumnStore();
        }
        /// <summary>
        /// Drops IX_JobHistory_ruleId by name and recreates it with the same key and an include
        /// list that no longer has actionResults.
        /// </summary>
        private void UpgradeVersion358(IDatabaseUpgrade upgrade)
        {
            upgrade.GetIndex("JobHistory", $"IX_{nameof(JobHistory)}_ruleId").Drop();
            upgrade.GetTable("JobHistory").AddIndexWithOptions($"IX_{nameof(JobHistory)}_ruleId", false, nameof(JobRecord.sourceRuleId).Camelize())
                .Include(nameof(JobRecord.categories).Camelize(), nameof(JobRecord.createdDateTime).Camelize(), nameof(JobRecord.description).Camelize(), nameof(JobRecord.disabled).Camelize(), nameof(JobRecord.executionCount).Camelize(), nameof(JobRecord.executionResult).Camelize(), nameof(JobRecord.executionState).Camelize(), nameof(JobRecord.id).Camelize(), nameof(JobRecord.idleRun).Camelize(), nameof(JobRecord.lastModifiedDateTime).Camelize(), nameof(JobRecord.name).Camelize(), nameof(JobRecord.originalId).Camelize(), nameof(JobRecord.runMode).Camelize(), nameof(JobRecord.startedDateTime).Camelize(), nameof(JobRecord.stoppedDateTime).Camelize(), nameof(EntityRecord.builtIn).Camelize(), nameof(JobRecord.executionPath).Camelize(), nameof(JobRecord.executionDepth).Camelize());
        }

        /// <summary>
        /// Uses the ActionHistory alias, so the new column name follows the action record's
        /// executionOrder property. Existing rows get the default of 0.
        /// </summary>
        private void UpgradeVersion361(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("ActionHistory")
                .RemoveColumn("actionParameters")
                .AddInt(nameof(ActionHistory.executionOrder).Camelize(), false, 0);
        }

        /// <summary>
        /// Its WHERE clause matches the new settings type name, so it touches only rows renamed by
        /// UpgradeVersion356, whose key 357 is lower than this step's 364. It writes that name into
        /// $.objectType inside jsonBlob.
        /// </summary>
        private void UpgradeVersion363(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("JobSettings").RawUpdateCommand("jsonBlob = JSON_MODIFY(jsonBlob, '$.objectType', 'cyverex.graph.azureRecoverySiteSettings') WHERE objectType = 'cyverex.graph.azureRecoverySiteSettings'");
        }

        /// <summary>
        /// Adds masterJobId to Jobs as a GUID column.
        /// </summary>
        private void UpgradeVersion370(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Jobs")
                .AddGuid(nameof(Job.masterJobId).Camelize());
        }

        /// <summary>
        /// JSON_QUERY returns non-NULL only when $.originalTemplate holds an object or an array, so
        /// only those rows change. In lax mode, JSON_MODIFY with NULL deletes the key rather than
        /// storing a JSON null. The originalTemplate table column added in UpgradeVersion351 is not
        /// touched.
        /// </summary>
        private void UpgradeVersion386(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Jobs").RawUpdateCommand("jsonBlob = JSON_MODIFY(jsonBlob, '$.originalTemplate', NULL) WHERE JSON_QUERY(jsonBlob, '$.originalTemplate') IS NOT NULL");
        }
        #endregion
    }
}
