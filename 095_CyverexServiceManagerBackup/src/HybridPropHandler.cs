/*
 * Routes the properties of synced objects to the on-premises side. For each property, the
 * annotation lookup gives its on-premises name. A name sends the value, reshaped to the on-prem
 * property's single or collection form, into the on-prem patch, or records it as failed when
 * on-prem is unreachable. A name with no characters marks the property as skipped. Every mapped
 * property is removed from the cloud update, and skipped ones are reported together as one
 * warning.
 */
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup;

public class HybridPropHandler : IRestoreHandler
{
    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly IAnnotationLookup annotationLookup;

    public HybridPropHandler(ISchema schema, IAnnotationLookup annotationLookup, ILog logger)
    {
        this.schema = schema;
        this.logger = logger;
        this.annotationLookup = annotationLookup;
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
        if (!target.IsSynced)
        {
            return;
        }

        var ignoredProps = new List<string>();
        foreach (var propName in entityUpdate.GetNames())
        {
            var onPremProp = annotationLookup.GetSyncedProperty(target.ObjectType, propName);
            // A null mapping means the property is not synced, and it stays in the update
            // untouched.
            if (onPremProp != null)
            {
                if (onPremProp.Any())
                {
                    // Conversion also needs the on-prem type, because the target property is
                    // looked up on it; without either condition, the property is added to
                    // FailedSyncedProps.
                    if (target.IsOnPremAvailable && target.OnPremType != null)
                    {
                        logger.Info("Converting " + propName + " to " + onPremProp);

                        var pemDefProperty = schema.GetProperty(target.OnPremType, onPremProp);
                        var value = ConvertValue(pemDefProperty, entityUpdate.GetValue(propName));
                        entityUpdate.OnPremPatch.Set(onPremProp, value, true);
                    }
                    else
                    {
                        entityUpdate.FailedSyncedProps.Add(propName);
                    }
                }
                else
                {
                    ignoredProps.Add(propName);
                }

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

    private object ConvertValue(IEdmProperty property, object value)
    {
        // A property that is unknown on the on-prem type gets the value as it is.
        if (property == null)
        {
            return value;
        }

        bool valueIsCollection = value is System.Collections.IList;
        if (property.Type.IsCollection())
        {
            // Collection target: null becomes an empty array, and a scalar becomes a one-element
            // array of its runtime type, so "abc" becomes a string[] holding "abc". A list passes
            // through unchanged.
            if (value == null) return new object[0];
            if (!valueIsCollection)
            {
                var array = Array.CreateInstance(value.GetType(), 1);
                array.SetValue(value, 0);
                return array;
            }
        }
        else
        {
            // Scalar target: a non-empty list keeps only its first item, so ["a","b"] becomes "a".
            // An empty list or a non-list value is returned unchanged.
            var list = value as System.Collections.IList;
            if (list != null && list.Count > 0)
            {
                return list[0];
            }
        }

        return value;
    }
}
