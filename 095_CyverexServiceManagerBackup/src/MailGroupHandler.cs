/*
 * On creation of a group that the Exchange helper judges to be a mail group, copies mail and
 * proxyAddresses from the update into the platform patch. Updates and other objects are left as
 * they are.
 */
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup;

public class MailGroupHandler : IRestoreHandler
{
    private readonly ILog logger;
    private readonly IEdmEntityType groupType;
    private readonly IExchangeHelper exchangeHelper;

    public MailGroupHandler(ISchema schema, IExchangeHelper exchangeHelper, ILog logger)
    {
        this.logger = logger;
        this.exchangeHelper = exchangeHelper;
        groupType = schema.GetEntityType("microsoft.graph.group");
    }

    public Task OnPreUpdateAsync(UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        return Task.CompletedTask;
    }

    public Task OnPreCreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        // The group type is matched by reference, so only objects whose type is exactly the group
        // entity type are considered.
        if (target.ObjectType == groupType && exchangeHelper.IsMailGroup(target.LastState))
        {
            var mail = entityUpdate.GetValue("mail");
            // Each value is set on the patch only when the update holds one.
            if (mail != null)
            {
                entityUpdate.PlatformPatch.Set("mail", mail);
            }

            var proxyAddress = entityUpdate.GetValue("proxyAddresses");
            if (proxyAddress != null)
            {
                entityUpdate.PlatformPatch.Set("proxyAddresses", proxyAddress);
            }
        }

        return Task.CompletedTask;
    }
}
