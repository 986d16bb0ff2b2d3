/*
 * Adjusts the creation of invited guest users. When the last known state has creationType
 * Invitation, mail is set on the platform patch and passwordProfile is removed from it. Updates
 * pass through unchanged.
 */
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup;

public class GuestHandler : IRestoreHandler
{
    private readonly ILog logger;
    private readonly IEdmEntityType userType;

    public GuestHandler(ISchema schema, ILog logger)
    {
        this.logger = logger;

        userType = schema.GetEntityType("microsoft.graph.user");
    }

    public Task OnPreUpdateAsync(UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        return Task.CompletedTask;
    }

    public Task OnPreCreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        // The check is reference equality on the user type, so derived types are not handled here.
        if (target.ObjectType == userType)
        {
            string creationType = target.LastState.Get<string>("creationType");
            // The comparison ignores case, and a missing creationType counts as not invited.
            if (creationType == null || !creationType.Equals("Invitation", StringComparison.OrdinalIgnoreCase))
            {
                return Task.CompletedTask;
            }

            var mailValue = entityUpdate.GetValue("mail");
            if (mailValue != null)
            {
                entityUpdate.PlatformPatch.Set("mail", mailValue);
            }

            entityUpdate.PlatformPatch.Remove("passwordProfile");
        }

        return Task.CompletedTask;
    }
}
