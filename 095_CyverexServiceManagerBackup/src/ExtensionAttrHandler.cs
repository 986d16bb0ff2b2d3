/*
 * Moves the fifteen on-premises extension attributes of a synced object out of the cloud update
 * and into the on-premises patch, for both create and update.
 */
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup;

public class ExtensionAttrHandler : IRestoreHandler
{
    private readonly ILog logger;

    public ExtensionAttrHandler(ILog logger)
    {
        this.logger = logger;
    }

    public Task OnPreUpdateAsync(UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        ProcessProps(target, entityUpdate);
        return Task.CompletedTask;
    }

    public Task OnPreCreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        ProcessProps(target, entityUpdate);
        return Task.CompletedTask;
    }

    private void ProcessProps(RestoreTarget target, EntityUpdate entityUpdate)
    {
        // Targets that are not synced, and updates where onPremisesExtensionAttributes is not set,
        // are left unchanged.
        if (!target.IsSynced || !entityUpdate.ChangedProps.IsValueSet("onPremisesExtensionAttributes"))
        {
            return;
        }

        if (target.IsOnPremAvailable)
        {
            var value = entityUpdate.GetValue<GraphObject>("onPremisesExtensionAttributes");

            // All fifteen attributes, extensionAttribute1 to extensionAttribute15, are written
            // even when the stored object or a single attribute is absent, so missing ones are set
            // to null.
            for (var i = 1; i <= 15; i++)
            {
                var attrName = "extensionAttribute" + i;
                var me = value?.Get(attrName);
                entityUpdate.OnPremPatch.Set(attrName, me, true);
            }
        }
        else
        {
            // Without on-prem access the property is recorded as failed. In both branches it is
            // then removed from the update.
            entityUpdate.FailedSyncedProps.Add("onPremisesExtensionAttributes");
        }

        entityUpdate.RemoveValue("onPremisesExtensionAttributes");
    }
}
