/*
 * Defines the Audit storage: the AuditLog table for audit events, the Categories table for event
 * categories, and their indexes. InitAsync first registers the upgrade steps when the modeler
 * reports an upgrade in progress, then declares both tables. The table declarations run on every
 * call, whether or not an upgrade is in progress. Each upgrade step is a callback keyed by a
 * version number, and it receives an IDatabaseUpgrade to alter existing tables and indexes.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Schema;

public sealed class AuditStorageInitializer : IStorageInitializer
{
    private readonly ILog logger;

    public AuditStorageInitializer(ILog logger)
    {
        this.logger = logger;
    }

    public string Name => "Audit";

    /// <summary>
    /// Upgrade registration comes before the table declarations in the same call. In AuditLog,
    /// createdDateTime defaults to GETUTCDATE(), the SQL Server current UTC time. The column store
    /// and the single-column indexes on targetId and linkedTargetId are declared together with the
    /// table. Categories gets a unique index on name, targetType and changeType.
    /// </summary>
    public async Task InitAsync(IDatabaseModeler modeler)
    {
        // Called when upgradeing from lower version
        if (modeler.IsUpgradeInProgress)
            await UpgradeAsync(modeler);

        // Create tables
        modeler
            .AddTable("AuditLog", TableTemplate.PersistentEntity)
            .AddBool(nameof(auditLogEvent.builtIn))
            .AddCSText(nameof(auditLogEvent.originalId), 256)
            .AddGuid(nameof(auditLogEvent.managedSystemId))
            .AddDate(nameof(auditLogEvent.createdDateTime), defaults: "GETUTCDATE()")
            .AddDate(nameof(auditLogEvent.activityDateTime), true)
            .AddText(nameof(auditLogEvent.activityDisplayName), int.MaxValue, true)
            .AddText(nameof(auditLogEvent.operation), 450, true)
            .AddText(nameof(auditLogEvent.category), 450, true)
            .AddText(nameof(auditLogEvent.correlationId), 256, true)
            .AddText(nameof(auditLogEvent.initiatorId), 450, true)
            .AddText(nameof(auditLogEvent.initiatorName), 450, true)
            .AddText(nameof(auditLogEvent.initiatorType), 256, true)
            .AddText(nameof(auditLogEvent.sourceName), int.MaxValue, true)
            .AddText(nameof(auditLogEvent.sourceId), 128, true)
            .AddCSText(nameof(auditLogEvent.targetId), 256, true)
            .AddText(nameof(auditLogEvent.targetName), 450, true)
            .AddText(nameof(auditLogEvent.targetType), 256, true)
            .AddText(nameof(auditLogEvent.modifiedProperties), int.MaxValue, true)
            .AddText(nameof(auditLogEvent.result), 256, true).AddJson()
            .AddInt(nameof(auditLogEvent.recordType))
            .AddInt(nameof(auditLogEvent.changeType))
            .AddCSText(nameof(auditLogEvent.linkedTargetId), 256, true)
            .AddColumnStore()
            .AddIndex(nameof(auditLogEvent.targetId))
            .AddIndex(nameof(auditLogEvent.linkedTargetId));

        // This unique index spans managedSystemId, targetId, sourceId, originalId and
        // linkedTargetId, so each combination appears at most once. IgnoreDuplicates is applied
        // here for new tables and again by the version 206 step for existing ones.
        modeler
            .AddIndex("AuditLog", "IX_AuditLog_system_event", true,
                nameof(auditLogEvent.managedSystemId),
                nameof(auditLogEvent.targetId),
                nameof(auditLogEvent.sourceId),
                nameof(auditLogEvent.originalId),
                nameof(auditLogEvent.linkedTargetId)).IgnoreDuplicates();

        // Create tables
        modeler
            .AddTable("Categories", TableTemplate.EntityRevision, true)
            .AddText(nameof(eventCategory.targetType), 450, true)
            .AddInt(nameof(eventCategory.changeType))
            .AddBool(nameof(eventCategory.isDefault), false, false)
            .AddBool(nameof(eventCategory.matchAll), false, false)
            .AddText(nameof(eventCategory.filter), int.MaxValue, true)
            .AddText(nameof(eventCategory.propertyValues), int.MaxValue, true)
            .AddInt(nameof(eventCategory.version))
            .AddGuid(nameof(eventCategory.templateId), true)
            .AddIndex("IX_Categories_name_type_change", true, nameof(eventCategory.name), nameof(eventCategory.targetType), nameof(eventCategory.changeType));
    }

    /// <summary>
    /// Called to upgrade the storage
    /// </summary>
    private Task UpgradeAsync(IDatabaseModeler modeler)
    {
        // Each step is keyed by its target version, while the method names carry the preceding
        // version, so UpgradeVersion205 is the step for 206.
        modeler.AddUpgrade(206, UpgradeVersion205);
        modeler.AddUpgrade(360, UpgradeVersion359);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Upgrade log storage to version 206
    /// </summary>
    private void UpgradeVersion205(IDatabaseUpgrade upgrade)
    {
        // Reapplies IgnoreDuplicates to the unique event index that InitAsync declares.
        upgrade.GetIndex("AuditLog", "IX_AuditLog_system_event").IgnoreDuplicates();
    }

    /// <summary>
    /// Upgrade log storage to version 360
    /// </summary>
    private void UpgradeVersion359(IDatabaseUpgrade upgrade)
    {
        // Adds the column store to AuditLog and drops the indexes found on recordType, sourceId
        // and activityDateTime, none of which the current table declaration includes.
        upgrade.GetTable("AuditLog").AddColumnStore();
        upgrade.GetIndexByColumns("AuditLog", nameof(auditLogEvent.recordType)).Drop();
        upgrade.GetIndexByColumns("AuditLog", nameof(auditLogEvent.sourceId)).Drop();
        upgrade.GetIndexByColumns("AuditLog", nameof(auditLogEvent.activityDateTime)).Drop();
    }
}
