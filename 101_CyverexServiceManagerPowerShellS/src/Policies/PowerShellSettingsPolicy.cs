/*
 * Intercepts modify and action requests aimed at the PowerShell settings record before they reach
 * normal handling. For an update, PreModifyAsync range-checks each on-premises and cloud property
 * in the patch by reflection over the settings model types (IsValid, TryConvert) and copies the
 * valid ones onto the settings object returned by the settings service. It then stores them
 * through ReconfigureAsync and strips both groups from the patch. The "resetDefault" action is
 * answered by the service's reset. In both cases, a request this policy fully serves is marked
 * with the policy's Id as its handler.
 */
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.PowerShell;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.PowerShell.Settings.Policies;

/// <summary>
///     Implements a policy to ensure that the PowerShell settings are valid.
/// </summary>
public sealed class PowerShellSettingsPolicy(ILog logger, ISchema schema, IPowerShellSettingsService settingsService)
    : Policy.Contracts.Policy(logger, PolicyType.Builtin, BuiltinPolicyId.PowerShellSettings)
{
    /// <summary>
    /// Must equal the id the settings service stores under, since IsSettingsRequest matches
    /// requests only when their last path key equals it.
    /// </summary>
    private const string SettingsId = "5FDB2CBF-3AC6-4BB3-A493-6E6E8B0C1EE2";

    /// <summary>
    /// Resolved once at construction, and IsSettingsRequest compares a request's entity type
    /// against these with ==.
    /// </summary>
    private readonly IEdmEntityType componentSettingType = schema.GetEntityType("cyverex.graph.componentSettings");
    private readonly IEdmEntityType powershellSettingType = schema.GetEntityType("cyverex.graph.powerShellSettings");
    private readonly IEdmEntityType entityOnPremPSSettings = schema.GetEntityType("cyverex.graph.onPremSettings");
    private readonly IEdmEntityType entityCloudPSSettings = schema.GetEntityType("cyverex.graph.cloudSettings");
    private readonly IPowerShellSettingsService settingsService = settingsService;


    /// <inheritdoc />
    public override async Task PreModifyAsync(ModifyRequest request)
    {
        if (IsSettingsRequest(request))
        {
            // Other modify requests on the settings record, such as creates or deletes, pass
            // through unchanged.
            if (request is UpdateEntityRequest patchRequest)
            {
                // Gathers failures from both groups so that a single BadRequestException reports
                // every invalid property together.
                var results = new List<ValidationResult>();

                var patch = patchRequest.Item;

                var onPremSet = patch.IsValueSet(nameof(powerShellSettings.onPremSettings));
                var cloudSet = patch.IsValueSet(nameof(powerShellSettings.cloudSettings));

                // A patch that touches neither group returns before any settings are loaded, and
                // its other properties go on to normal handling.
                if (!onPremSet && !cloudSet)
                {
                    return;
                }

                // This is the object the service has cached in its AsyncLazy, so the Set calls
                // below change that instance directly.
                var storageSettings = await settingsService.GetSettingAsync();

                if (onPremSet)
                {
                    var onPremSettings = patch.Get(nameof(powerShellSettings.onPremSettings)) as GraphObject;

                    // Properties are checked one at a time, so valid ones are set even when a
                    // sibling fails; the throw below then stops anything from being stored.
                    foreach (var attrSetting in onPremSettings!)
                    {
                        // The property name is looked up on the onPremSettings model type, whose
                        // RangeAttribute, if any, defines the allowed values.
                        if (IsValid(typeof(global::Cyverex.ServiceManager.Schema.Contracts.Models.PowerShell.onPremSettings), attrSetting.Key, onPremSettings, results))
                        {
                            storageSettings!.onPremSettings.Set(attrSetting.Key, attrSetting.Value);
                        }
                    }
                }

                if (cloudSet)
                {
                    var icloudSettings = patch.Get(nameof(powerShellSettings.cloudSettings)) as GraphObject;

                    foreach (var attrSetting in icloudSettings!)
                    {
                        if (IsValid(typeof(cloudSettings), attrSetting.Key, icloudSettings, results))
                        {
                            storageSettings!.cloudSettings.Set(attrSetting.Key, attrSetting.Value);
                        }
                    }
                }

                // Throwing before ReconfigureAsync means a patch with any invalid property stores
                // nothing.
                if (results.Any())
                {
                    throw new BadRequestException(results);
                }

                // Writes the merged settings to the store, then resets the service cache so the
                // next read reloads them.
                await settingsService.ReconfigureAsync(storageSettings!);

                // Both groups are now stored, so they are removed and the rest of the request only
                // sees the remaining properties.
                _ = patch.Remove(nameof(powerShellSettings.onPremSettings));
                _ = patch.Remove(nameof(powerShellSettings.cloudSettings));

                // When the patch held nothing but these groups, the request is marked as handled
                // by this policy.
                if (patch.IsEmpty())
                {
                    request.SetHandlerId(Id);
                }
            }
        }
    }

    /// <inheritdoc />
    public override async Task PreExecuteAsync(ActionRequest request)
    {
        // The action name is matched ignoring case, so "ResetDefault" also triggers the reset.
        if (IsSettingsRequest(request) && request.Action.Equals("resetDefault", StringComparison.OrdinalIgnoreCase))
        {
            // The returned settings are discarded; only the request's handler id is set.
            _ = await settingsService.ResetSettingsAsync();

            request.SetHandlerId(Id);
        }
    }


    /// <summary>
    /// Returns true for a property with no RangeAttribute, whatever its value. For a ranged
    /// property, the value is converted to the property type and then tested, so "30" for an int?
    /// property becomes 30 before the range check. A failure adds one ValidationResult naming the
    /// property.
    /// </summary>
    private bool IsValid(Type targetType, string attrName, GraphObject patch, List<ValidationResult> results)
    {
        bool isNullable(Type t)
        {
            return Nullable.GetUnderlyingType(t) != null;
        }

        var pi = targetType.GetProperty(attrName);

        var range = pi!.GetCustomAttributes(typeof(RangeAttribute), false).FirstOrDefault() as RangeAttribute;

        // Only Nullable<T> value types count as nullable here, so null passes for an int?
        // property. For a ranged non-nullable int, null fails conversion and is reported.
        if (isNullable(pi.PropertyType) && patch.Get(attrName) == null)
        {
            return true;
        }

        if (range != null)
        {
            if (!TryConvert(patch.Get(attrName), pi.PropertyType, out var val))
            {
                // Conversion failures and out-of-range values produce the same message, which
                // shows the range bounds.
                var message = string.Format(Resources.Errors.PowerShellSettings_InvalidValueRange, attrName, range.Minimum, range.Maximum);
                results.Add(new ValidationResult(message, [attrName]));
                return false;
            }

            if (!range.IsValid(val!))
            {
                var message = string.Format(Resources.Errors.PowerShellSettings_InvalidValueRange, attrName, range.Minimum, range.Maximum);
                results.Add(new ValidationResult(message, [attrName]));
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Unwraps Nullable&lt;T&gt; so that an int? target converts to int. Any exception from
    /// Convert.ChangeType, such as from null for a value type, an unparsable string or an
    /// overflowing number, yields false with a null output.
    /// </summary>
    private bool TryConvert(object val, Type type, out object? outVal)
    {
        try
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;

            outVal = Convert.ChangeType(val, t);

            return true;
        }
        catch (Exception)
        {
            outVal = null;
            return false;
        }
    }

    /// <summary>
    /// Both conditions are required: the entity type must be component or PowerShell settings, and
    /// the path must end at the fixed settings id.
    /// </summary>
    private bool IsSettingsRequest(Request request)
    {
        return (request.EntityType == componentSettingType || request.EntityType == powershellSettingType) &&
               request.Path.LastKey.IsIdEqual(SettingsId);
    }
}
