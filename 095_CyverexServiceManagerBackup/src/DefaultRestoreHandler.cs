/*
 * Applies the baseline treatment to every property of an update, the same way for create and
 * update. Bookkeeping properties are removed, while computed, system and restore-disabled
 * properties are set aside through EntityUpdate's ignore calls. All remaining properties are
 * copied into the platform patch.
 */
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup;

public class DefaultRestoreHandler : IRestoreHandler
{
    private readonly ILog logger;
    private readonly IAnnotationLookup annotationLookup;

    public DefaultRestoreHandler(IAnnotationLookup annotationLookup, ILog logger)
    {
        this.logger = logger;
        this.annotationLookup = annotationLookup;
    }

    public Task OnPreUpdateAsync(UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        ProcessProps(target, entityUpdate, context);
        return Task.CompletedTask;
    }

    public Task OnPreCreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        ProcessProps(target, entityUpdate, context);
        return Task.CompletedTask;
    }

    private void ProcessProps(RestoreTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        foreach (var propName in entityUpdate.GetNames())
        {
            // Names ending in "@delta" and the preservedRecords property are removed outright
            // rather than ignored, so they never reach the patch.
            if (propName.EndsWith("@delta") || propName.Equals("preservedRecords", StringComparison.OrdinalIgnoreCase))
            {
                logger.Debug("Ignoring " + propName + " property");
                entityUpdate.RemoveValue(propName);
                continue;
            }

            // Computed and system are checked before restore-disabled. A property carrying both
            // kinds of annotation therefore goes through IgnoreValue, not
            // IgnoreNonRecoverableValue.
            if (annotationLookup.IsComputed(target.ObjectType, propName) ||
                annotationLookup.IsSystem(target.ObjectType, propName))
            {
                logger.Info(
                    $"Readonly property {propName} was ignored on restore. Value: {entityUpdate.GetValue(propName)}");
                entityUpdate.IgnoreValue(propName);
                continue;
            }

            if (annotationLookup.IsRestoreDisabled(target.ObjectType, propName))
            {
                logger.Info($"Property {propName} was ignored on restore. Value: {entityUpdate.GetValue(propName)}");
                entityUpdate.IgnoreNonRecoverableValue(propName);
                continue;
            }


            // Only properties that passed all three checks reach the platform patch, with the
            // value as read from the update.
            entityUpdate.PlatformPatch.Set(propName, entityUpdate.GetValue(propName), true);
        }
    }
}
