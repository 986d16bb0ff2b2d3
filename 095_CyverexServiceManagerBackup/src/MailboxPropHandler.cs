/*
 * Prepares mailbox updates on both create and update. When the last state is directory-synced,
 * every property with a synced mapping is removed and reported as a skipped warning, with no
 * on-prem conversion. Related properties are then bundled: if two or more properties of the UM
 * pack, or of the LitigationHold pack, are present, that pack is added to the update.
 */
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup;

public class MailboxPropHandler : IRestoreHandler
{
    private readonly ILog logger;
    private readonly IEdmEntityType mailboxType;
    private readonly IAnnotationLookup annotationLookup;

    /// <summary>
    /// Named sets of properties that AllocateGroups attaches to the update as PropertyPacks.
    /// </summary>
    readonly PropertyPack umGroup;
    readonly PropertyPack lhGroup;

    public MailboxPropHandler(ISchema schema, IAnnotationLookup annotationLookup, ILog logger)
    {
        this.logger = logger;
        this.annotationLookup = annotationLookup;
        mailboxType = schema.GetEntityType("microsoft.exo.mailbox");

        umGroup = new PropertyPack("UM",
            new[] { "uMEnabled", "extensions", "uMMailboxPolicy", "uMRecipientDialPlanId", "emailAddresses" });

        lhGroup = new PropertyPack("LitigationHold", new[] { "litigationHoldDuration", "litigationHoldEnabled" });
    }

    public Task OnPreCreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        return ProcessPropsAsync(target, entityUpdate, context);
    }

    public Task OnPreUpdateAsync(UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        return ProcessPropsAsync(target, entityUpdate, context);
    }

    private async Task ProcessPropsAsync(RestoreTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        // Only the mailbox entity type itself is handled, compared by reference.
        if (target.ObjectType != mailboxType)
        {
            return;
        }

        if (target.LastState.Get<bool>("isDirSynced"))
        {
            await HandleSyncedPropsAsync(target, entityUpdate, context);
        }

        AllocateGroups(entityUpdate);
    }

    private async Task HandleSyncedPropsAsync(RestoreTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        // ignore synced props
        var ignoredProps = new List<string>();
        foreach (var propName in entityUpdate.GetNames())
        {
            var onPremProp = annotationLookup.GetSyncedProperty(target.ObjectType, propName);
            // Unlike the hybrid handler, any non-null mapping, empty or not, removes the property,
            // and nothing is moved to the on-prem patch.
            if (onPremProp != null)
            {
                ignoredProps.Add(propName);
                entityUpdate.RemoveValue(propName);
            }
        }

        if (ignoredProps.Any())
        {
            var message = string.Format(Messages.Restore_IgnoreSyncedProps,
                target.LastState.GetObjectName(),
                target.LastState.GetObjectType(), string.Join("; ", ignoredProps));

            await context.ReportSkippedPropsAsync(new RestoreReportItem(target.LastState), ignoredProps, message,
                Schema.Contracts.severity.warning);
        }
    }

    private void AllocateGroups(EntityUpdate entityUpdate)
    {
        // The threshold is more than one match, so a single property is not bundled. uMEnabled
        // with uMMailboxPolicy makes two and adds the UM pack, while uMEnabled alone does not.
        // Names compare case-insensitively.
        if (entityUpdate.GetNames().Intersect(umGroup.Props, StringComparer.OrdinalIgnoreCase).ToArray().Length > 1)
        {
            entityUpdate.AddPack(umGroup);
        }

        if (entityUpdate.GetNames().Intersect(lhGroup.Props, StringComparer.OrdinalIgnoreCase).ToArray().Length > 1)
        {
            entityUpdate.AddPack(lhGroup);
        }
    }
}
