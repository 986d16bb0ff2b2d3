/*
 * Defines the SQL schema for alerting through a fluent IDatabaseModeler: tables for alerts, alert
 * rules and their run history, connectors, notification rules and notification channels, plus one
 * stored procedure and two triggers. InitAsync first registers versioned upgrade callbacks when
 * the modeler reports an upgrade in progress, then declares the target schema. Each upgrade
 * callback gets an IDatabaseUpgrade and changes columns, indexes or rows so that older databases
 * match the current definitions. The UpdateAlertCounter procedure, called by triggers on Alerts
 * after deletes and updates, recomputes Rules.openAlertCount for the affected rules.
 */
using log4net;

using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Storage.Contracts;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Alerting
{
    public sealed class AlertStorageInitializer : IStorageInitializer
    {
        private readonly ILog logger;

        public AlertStorageInitializer(ILog logger)
        {
            this.logger = logger;
        }

        public string Name => "Alerting";
        /// <summary>
        /// Upgrade steps are registered before the table definitions are declared. UpgradeAsync
        /// finishes synchronously, so the await adds no real asynchronous work.
        /// </summary>
        public async Task InitAsync(IDatabaseModeler modeler)
        {
            if (modeler.IsUpgradeInProgress)
            {
                await UpgradeAsync(modeler);
            }

            // targetObjectName and targetObjectType are computed from the JSON in targetObject:
            // for {"objectName":"X","linkType":"Y"} they hold X and Y. They are converted to
            // nvarchar(850), which is 1700 bytes and fits SQL Server's nonclustered index key
            // limit, so both can be indexed. The two composite indexes pair ruleId with
            // suppressionKey and with suppressionResolvedKey for lookups scoped to one rule.
            modeler.AddTable("Alerts", TableTemplate.DirectoryObject)
                .AddGuid("managedSystemId")
                .AddInheritance()
                .AddText("subject", int.MaxValue)
                .AddText("message", int.MaxValue)                
                .AddInt("severity")                
                .AddInt("status")
                .AddText("action", int.MaxValue)
                .AddBool("autoHide", false, true)                
                .AddBool("dismissable", false, true)
                .AddText("metadata", 450)
                .AddGuid("ownerId")
                .AddText("correlationId", 450, nullable: true)
                .AddGuid("ruleId")
                .AddText("suppressionKey", 50)
                .AddText("suppressionResolvedKey", 50)
                .AddText("evidence", int.MaxValue)
                .AddText("targetObject", int.MaxValue)
                .AddComputed("targetObjectName", "CONVERT([nvarchar](850),json_value([targetObject],'$.objectName'))")
                .AddComputed("targetObjectType", "CONVERT([nvarchar](850),json_value([targetObject],'$.linkType'))")
                .AddText("targetObjectLocations", 850)                
                .AddText("historyRecord", int.MaxValue)
                .AddIndex(nameof(alert.metadata))
                .AddIndex(nameof(alert.correlationId))
                .AddIndex(nameof(alert.ruleId))
                .AddIndex(nameof(riskAlert.targetObjectLocations))
                .AddIndex("targetObjectName")
                .AddIndex("targetObjectType")
                .AddIndex(nameof(alert.ruleId), nameof(alert.suppressionKey))
                .AddIndex(nameof(alert.ruleId), nameof(alert.suppressionResolvedKey))
                .AddTrigger("OnAlertsDelete", TriggerOperation.Delete, GetAlertDeletionTrigger())
                .AddTrigger("OnAlertsUpdate", TriggerOperation.Update, GetAlertUpdateTrigger());

            // A non-unique index on createdDateTime that includes categories, id and severity, so
            // a query filtering or sorting by date can read those three columns from the index
            // without a table lookup.
            modeler.AddIndex("Alerts", unique: false, nameof(alert.createdDateTime))
                .Include(nameof(alert.categories), nameof(alert.id), nameof(alert.severity));

            // Rules defaults: both enum columns start as undefined, executionState as idle,
            // lastExecutionResult as none and openAlertCount as 0. openAlertCount is later
            // maintained by UpdateAlertCounter. Rule names must be unique.
            modeler.AddTable("Rules", TableTemplate.DirectoryObject)
                .AddText("path", int.MaxValue)
                .AddEnum<alertRuleType>(nameof(alertRule.ruleType), false, alertRuleType.undefined)
                .AddEnum<alertRuleRuntimeFiltering>(nameof(alertRule.runtimeFiltering), false, alertRuleRuntimeFiltering.undefined)
                .AddText("schedule", int.MaxValue)
                .AddText("actions", int.MaxValue)                
                .AddBool(nameof(alertRule.concurrentRunsAllowed), false, true)
                .AddBool(nameof(alertRule.trackIdleRunHistory), false, false)
                .AddInt("executionState", false, (int) Schema.Contracts.Models.Jobs.executionState.idle)
                .AddInt("lastExecutionResult", false, (int)Schema.Contracts.Models.Jobs.executionResult.none)
                .AddDate("lastRunDateTime", nullable: true)
                .AddDate("lastCompletionDateTime", nullable: true)
                .AddGuid("lastInstanceId", nullable: true)
                .AddInt("openAlertCount", false, 0)
                .AddText("threatDescription", int.MaxValue)
                .AddText("remediation", int.MaxValue)
                .AddInt("severity")           
                .AddText("evidence", int.MaxValue)
                .AddText("subject", int.MaxValue)
                .AddBinary("executionStats")
                .AddUniqueIndex("name");

            // The procedure takes one non-nullable GUID, @ruleId, and is the single place where
            // the open-alert count is computed.
            modeler.AddProcedure("UpdateAlertCounter", GetAlertProcedureBody())                    
                    .AddGuid("@ruleId", false);

            // parentId is the last '/'-separated segment of executionPath cast to a GUID. For
            // 'a/b', the reversed string has '/' at position 2 and the length is 3, so substring
            // starts at 3-2+2=3 and yields 'b'. A path without '/' is returned whole, and every
            // segment must be GUID text or the cast fails. fullExecutionPath is the row's own id
            // when executionPath is null, otherwise executionPath + '/' + id. A row whose
            // executionPath equals another row's fullExecutionPath therefore gets that row's id as
            // parentId.
            modeler.AddTable("RulesHistory", TableTemplate.DirectoryObject)
                .AddDate("startedDateTime", nullable: true)
                .AddDate("stoppedDateTime", nullable: true)
                .AddInt("executionState")
                .AddInt("executionResult")
                .AddText("actionResults", int.MaxValue)
                .AddCSText("originalId", 450, nullable: false)
                .AddBool("idleRun")
                .AddInt("runMode")
                .AddInt("executionCount", true, null)
                .AddText("executionPath", 450)
                .AddInt("executionDepth")
                .AddGuid("sourceRuleId", false)
                .AddComputed("parentId", "cast(case when charindex('/',[executionPath])>(0) then substring([executionPath],(len([executionPath])-charindex('/',reverse([executionPath])))+(2),len([executionPath])) else [executionPath] end as UNIQUEIDENTIFIER)")
                .AddComputed("fullExecutionPath", "CONVERT([nvarchar](450),case when [executionPath] IS NULL then CONVERT([nvarchar](max),[id]) else ([executionPath] +'/')+CONVERT([nvarchar](max),[id]) end)")
                .AddIndex("IX_RulesHistory_ruleId", false, "sourceRuleId")
                .AddIndex("executionPath")
                .AddIndex("executionDepth")
                .AddIndex("parentId")
                .AddIndex("fullExecutionPath");

            // Connectors are versioned, unique by name, and carry a default flag that starts
            // false.
            modeler.AddTable("Connectors", TableTemplate.DirectoryObject)
                .AddVersioning()
                .AddBool("default", false, false)                
                .AddUniqueIndex("name");

            // Notification rules store their filters, expression, target and message texts as
            // unbounded text. createAlert and dismissAlertWithRelatedRules both default to false.
            modeler.AddTable("NotificationRules", TableTemplate.DirectoryObject)
                .AddVersioning()
                .AddText("targetType", 450)
                .AddText("advancedFilter", int.MaxValue)
                .AddText("expression", int.MaxValue)
                .AddText("defaultTarget", int.MaxValue)
                .AddText("anrFilter", int.MaxValue)
                .AddText("commonConditions", int.MaxValue)
                .AddInt("severity")
                .AddText("body", int.MaxValue)
                .AddText("subject", int.MaxValue)
                .AddBool("createAlert", false, false)
                .AddBool("dismissAlertWithRelatedRules", false, false);

            // A channel keeps its connector as a single text value.
            modeler.AddTable("NotificationChannels", TableTemplate.DirectoryObject)
                .AddText("connector", int.MaxValue);
        }

        /// <summary>
        /// Each AddUpgrade pairs a version number with a callback whose name suffix is exactly one
        /// lower, for example 122 with UpgradeVersion121. They are registered in ascending version
        /// order.
        /// </summary>
        private Task UpgradeAsync(IDatabaseModeler modeler)
        {
            modeler.AddUpgrade(122, UpgradeVersion121);
            modeler.AddUpgrade(154, UpgradeVersion153);
            modeler.AddUpgrade(156, UpgradeVersion155);
            modeler.AddUpgrade(202, UpgradeVersion201);
            modeler.AddUpgrade(208, UpgradeVersion207);
            modeler.AddUpgrade(301, UpgradeVersion300);
            modeler.AddUpgrade(302, UpgradeVersion301);
            modeler.AddUpgrade(303, UpgradeVersion302);
            modeler.AddUpgrade(305, UpgradeVersion304);
            modeler.AddUpgrade(306, UpgradeVersion305);
            modeler.AddUpgrade(307, UpgradeVersion306);
            modeler.AddUpgrade(308, UpgradeVersion307);
            modeler.AddUpgrade(311, UpgradeVersion310);
            modeler.AddUpgrade(319, UpgradeVersion318);
            modeler.AddUpgrade(320, UpgradeVersion319);
            modeler.AddUpgrade(330, UpgradeVersion329);
            modeler.AddUpgrade(352, UpgradeVersion351);
            modeler.AddUpgrade(387, UpgradeVersion386);
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Adds the same default column that InitAsync declares on Connectors, with the same false
        /// default.
        /// </summary>
        private void UpgradeVersion121(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Connectors")
                    .AddBool("default", false, false);
        }

        /// <summary>
        /// Removes masterId and executorId and adds the path columns used to build the run tree.
        /// </summary>
        private void UpgradeVersion153(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("RulesHistory")
                    .RemoveColumn("masterId")
                    .RemoveColumn("executorId")
                    .AddText("executionPath", 450)
                    .AddInt("executionDepth");
                    
            // The old index is found by its column because its name is not known here.
            upgrade.GetIndexByColumns("RulesHistory", "jobId")
                    .Drop();

            // Renaming parentId to sourceRuleId frees the parentId name, which UpgradeVersion207
            // later reuses for a computed column. The explicit index name matches the one
            // InitAsync uses, so fresh and upgraded databases end up with the same index.
            upgrade.GetTable("RulesHistory")
                    .RenameColumn("parentId", "sourceRuleId")
                    .AddIndex("IX_RulesHistory_ruleId", false, "sourceRuleId")
                    .AddIndex("executionPath")
                    .AddIndex("executionDepth");
        }

        private void UpgradeVersion155(IDatabaseUpgrade upgrade)
        {
            // Each key/value pair from MapValues becomes one WHEN clause, and the clauses are
            // joined by spaces; a pair rendered as 3 and 2 gives "WHEN severity = 3 THEN 2".
            // Because all mappings run in one CASE inside one UPDATE, each row is remapped exactly
            // once. A series of separate updates could remap a value that an earlier update had
            // just produced. The ELSE branch keeps values that have no mapping.
            var caseStatementString = string.Join(" ", EnumExtension.MapValues<legacySeverity2, severity>()
                .Select(item => $"WHEN {nameof(alert.severity)} = {item.Key} THEN {item.Value}"));

            upgrade.GetTable("Alerts")
                .RawUpdateCommand($"{nameof(alert.severity)} = CASE {caseStatementString} ELSE {nameof(alert.severity)} END");
        }

        private void UpgradeVersion201(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Alerts").AddJson();
        }

        private void UpgradeVersion207(IDatabaseUpgrade upgrade)
        {
            // Uses the same computed expressions as InitAsync, added after the 153 rename made the
            // parentId name available. Each computed column is indexed right after it is created.
            upgrade.GetTable("RulesHistory")
                .AddComputed("parentId", "cast(case when charindex('/',[executionPath])>(0) then substring([executionPath],(len([executionPath])-charindex('/',reverse([executionPath])))+(2),len([executionPath])) else [executionPath] end as UNIQUEIDENTIFIER)")
                .AddIndex("parentId")
                .AddComputed("fullExecutionPath", "CONVERT([nvarchar](450),case when[executionPath] IS NULL then CONVERT([nvarchar](max),[id]) else ([executionPath] + '/') + CONVERT([nvarchar](max),[id]) end)")
                .AddIndex("fullExecutionPath");
        }

        private void UpgradeVersion300(IDatabaseUpgrade upgrade)
        {
            // The composite index is added in the same step as its column, so lookups by rule and
            // suppression key are indexed from the start.
            upgrade.GetTable("Alerts")
                .AddText(nameof(alert.suppressionKey), 50)
                .AddIndex(nameof(alert.ruleId), nameof(alert.suppressionKey));
        }

        private void UpgradeVersion301(IDatabaseUpgrade upgrade)
        {
            // Constraints are removed before the column is dropped, because SQL Server refuses to
            // drop a column that still has a default or check constraint. The column is then
            // recreated as an enum with an undefined default, together with the new
            // runtimeFiltering column.
            upgrade.GetTable("Rules")
                    .RemoveColumnContraints("ruleType")
                    .RemoveColumn("ruleType")
                    .AddEnum<alertRuleType>(nameof(alertRule.ruleType), false, alertRuleType.undefined)
                    .AddEnum<alertRuleRuntimeFiltering>(nameof(alertRule.runtimeFiltering), false, alertRuleRuntimeFiltering.undefined);
        }

        private void UpgradeVersion302(IDatabaseUpgrade upgrade)
        {
            // Rows are classified by matching quoted category text inside categories, so only a
            // whole quoted value such as "ChangeHistory" matches. A row with both categories keeps
            // the type from the later statement: risk assessment for Rules, change for Alerts. The
            // final IS NULL update must run last so it only fills rows that neither category
            // matched. Both objectType and the jsonBlob copy are set so that they agree.
            upgrade.GetTable("Rules")
                .AddObjectType()
                .RawUpdateCommand("objectType = 'cyverex.graph.changeAlertRule', jsonBlob = JSON_MODIFY(jsonBlob, '$.objectType', 'cyverex.graph.changeAlertRule') WHERE categories LIKE '%\"ChangeHistory\"%'")
                .RawUpdateCommand("objectType = 'cyverex.graph.riskAssessmentAlertRule', jsonBlob = JSON_MODIFY(jsonBlob, '$.objectType', 'cyverex.graph.riskAssessmentAlertRule') WHERE categories LIKE '%\"RiskAssessment\"%'")
                .RawUpdateCommand("objectType = 'cyverex.graph.alertRule' WHERE objectType IS NULL");

            upgrade.GetTable("Alerts")
                .AddObjectType()
                .RawUpdateCommand("objectType = 'cyverex.graph.riskAlert', jsonBlob = JSON_MODIFY(jsonBlob, '$.objectType', 'cyverex.graph.riskAlert') WHERE categories LIKE '%\"RiskAssessment\"%'")
                .RawUpdateCommand("objectType = 'cyverex.graph.changeAlert', jsonBlob = JSON_MODIFY(jsonBlob, '$.objectType', 'cyverex.graph.changeAlert') WHERE categories LIKE '%\"ChangeHistory\"%'")
                .RawUpdateCommand("objectType = 'cyverex.graph.alert' WHERE objectType IS NULL");
        }

        private void UpgradeVersion304(IDatabaseUpgrade upgrade)
        {
            // Adds the managed-system, evidence and target-object columns, with the computed
            // targetObjectName and indexes, as InitAsync declares them.
            upgrade.GetTable("Alerts")
                .AddGuid(nameof(alert.managedSystemId))
                .AddText(nameof(riskAlert.evidence), int.MaxValue)
                .AddText("targetObject", int.MaxValue)
                .AddComputed("targetObjectName", "CONVERT([nvarchar](850),json_value([targetObject],'$.objectName'))")
                .AddText("targetObjectLocations", 850)
                .AddIndex(nameof(riskAlert.targetObjectLocations))
                .AddIndex("targetObjectName");
        }

        private void UpgradeVersion305(IDatabaseUpgrade upgrade)
        {
            // The counter column is added with a default of 0 before the triggers and the
            // procedure that maintain it.
            upgrade.GetTable("Rules")
                .AddInt(nameof(alertRule.openAlertCount), false, 0);

            upgrade.AddTrigger("Alerts", "OnAlertsDelete", TriggerOperation.Delete, GetAlertDeletionTrigger());
            upgrade.AddTrigger("Alerts", "OnAlertsUpdate", TriggerOperation.Update, GetAlertUpdateTrigger());

            upgrade.AddProcedure("UpdateAlertCounter", GetAlertProcedureBody())
                    .AddGuid("@ruleId", false);

            // Runs UpdateAlertCounter once for each existing rule, so counts for alerts created
            // before the triggers existed are filled in.
            upgrade.GetTable("Rules")
                    .RawCommand(@"SET NOCOUNT ON;
	                DECLARE @ruleId uniqueidentifier
	                DECLARE AlertCursor CURSOR FOR SELECT DISTINCT id FROM Rules
	                OPEN AlertCursor;
	                FETCH NEXT FROM AlertCursor INTO @ruleId
	                WHILE @@FETCH_STATUS = 0
	                BEGIN
	                EXEC UpdateAlertCounter @ruleId = @ruleId
	                FETCH NEXT FROM AlertCursor INTO @ruleId
	                END;
	                CLOSE AlertCursor;
	                DEALLOCATE AlertCursor");
        }

        private void UpgradeVersion306(IDatabaseUpgrade upgrade)
        {
            // Adds the second JSON-derived column and indexes it in one chained call.
            upgrade.GetTable("Alerts")
                .AddComputed("targetObjectType", "CONVERT([nvarchar](850),json_value([targetObject],'$.linkType'))").AddIndex("targetObjectType");
        }

        private void UpgradeVersion307(IDatabaseUpgrade upgrade)
        {
            // Existing risk assessment rules are deleted before the columns for that rule type are
            // added, so no old row of that type remains without values in them.
            upgrade.GetTable("Rules")
                .RawCommand("DELETE FROM [Rules] WHERE objectType = 'cyverex.graph.riskAssessmentAlertRule'")
                .AddText(nameof(riskAssessmentAlertRule.threatDescription), int.MaxValue)
                .AddText(nameof(riskAssessmentAlertRule.remediation), int.MaxValue)
                .AddInt(nameof(riskAssessmentAlertRule.severity))
                .AddText(nameof(riskAssessmentAlertRule.evidence), int.MaxValue)
                .AddText(nameof(riskAssessmentAlertRule.subject), int.MaxValue);
        }

        private void UpgradeVersion310(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Alerts")
                .AddText("historyRecord", int.MaxValue);
        }

        private void UpgradeVersion318(IDatabaseUpgrade upgrade)
        {
            // Mirrors UpgradeVersion300 for the resolved suppression key, including its composite
            // index with ruleId.
            upgrade.GetTable("Alerts")
                .AddText(nameof(alert.suppressionResolvedKey), 50)
                .AddIndex(nameof(alert.ruleId), nameof(alert.suppressionResolvedKey));
        }

        private void UpgradeVersion319(IDatabaseUpgrade upgrade)
        {
            // Alerts with no type or the plain alert type become system alerts, and the jsonBlob
            // copy is updated to match.
            upgrade.GetTable("Alerts")
                .RawUpdateCommand("objectType = 'cyverex.graph.systemAlert', jsonBlob = JSON_MODIFY(jsonBlob, '$.objectType', 'cyverex.graph.systemAlert') WHERE objectType IS NULL OR objectType = 'cyverex.graph.alert'");
        }

        private void UpgradeVersion329(IDatabaseUpgrade upgrade)
        {
            // Adds the binary execution statistics column to Rules.
            upgrade.GetTable("Rules")
            .AddBinary("executionStats");
        }

        private void UpgradeVersion351(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Rules")
                .AddText("originalTemplate", int.MaxValue);
        }

        private void UpgradeVersion386(IDatabaseUpgrade upgrade)
        {
            // In lax mode JSON_MODIFY with NULL removes the originalTemplate key from the blob.
            // JSON_QUERY returns NULL for scalar values, so the filter only matches rows where
            // originalTemplate is a JSON object or array.
            upgrade.GetTable("Rules")
                .RawUpdateCommand(
                    "jsonBlob = JSON_MODIFY(jsonBlob, '$.originalTemplate', NULL) WHERE JSON_QUERY(jsonBlob, '$.originalTemplate') IS NOT NULL"
                );
        }

        #region Private Methods

        /// <summary>
        /// Loops over the distinct rule ids of the deleted rows, so a statement that deletes many
        /// alerts of one rule recomputes that rule only once.
        /// </summary>
        private string GetAlertDeletionTrigger()
        {
            return @"
                BEGIN
	                SET NOCOUNT ON;
	                DECLARE @ruleId uniqueidentifier
	                DECLARE AlertCursor CURSOR FOR SELECT DISTINCT ruleId FROM Deleted
	                OPEN AlertCursor;
	                FETCH NEXT FROM AlertCursor INTO @ruleId
	                WHILE @@FETCH_STATUS = 0
	                BEGIN
	                EXEC UpdateAlertCounter @ruleId = @ruleId
	                FETCH NEXT FROM AlertCursor INTO @ruleId
	                END;
	                CLOSE AlertCursor;
	                DEALLOCATE AlertCursor;
                END";
        }

        /// <summary>
        /// Reads rule ids from the Inserted rows, meaning the values after the update, and
        /// recomputes each distinct rule once.
        /// </summary>
        private string GetAlertUpdateTrigger()
        {
            return @"
                BEGIN
	                SET NOCOUNT ON;

	                DECLARE @ruleId uniqueidentifier
	                DECLARE AlertCursor CURSOR FOR SELECT DISTINCT ruleId FROM Inserted
	                OPEN AlertCursor;
	                FETCH NEXT FROM AlertCursor INTO @ruleId
	                WHILE @@FETCH_STATUS = 0
	                BEGIN
	                EXEC UpdateAlertCounter @ruleId = @ruleId
	                FETCH NEXT FROM AlertCursor INTO @ruleId
	                END;
	                CLOSE AlertCursor;
	                DEALLOCATE AlertCursor;

                END";
        }

        /// <summary>
        /// Sets openAlertCount to the number of alerts for the rule whose status equals
        /// alertStatus.@new cast to int; a rule with five alerts, two of them new, gets 2. NOCOUNT
        /// suppresses the row-count messages the UPDATE would otherwise send back to the caller.
        /// </summary>
        private string GetAlertProcedureBody()
        {
            return $"SET NOCOUNT ON; UPDATE [Rules] SET [{nameof(alertRule.openAlertCount)}] = (SELECT COUNT(*) FROM Alerts WHERE [{nameof(alert.ruleId)}] = @ruleId AND [{nameof(alert.status)}] = {(int) alertStatus.@new}) where [id] = @ruleId";
        }
        #endregion
    }
}
