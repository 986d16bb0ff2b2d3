/*
 * Turns one configured policy element into registry settings by comparing it with its template
 * element, whose private fields and properties are read by reflection. The input's State,
 * "Enabled" or "Disabled", picks the template's matching registry value and action list. Settings
 * are yielded in this order: the single value, then each action item, then a key-and-value-name
 * fallback used only when neither exists, then per-item settings. Since this is a lazy iterator,
 * no reflection runs until the caller enumerates it.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Ensure.That;
using MoreLinq;
using System.Collections;
using System.Security.Principal;
using regType = Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.regType;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    internal partial class AdmPolicyElementConverter : GpoSettingConverterBase
    {
        private IEnumerable<gpoRegistrySetting> MatchRegistrySettings(
            object input,
            object templatePolicyElement,
            GPOScope scope)
        {
            // A null input or template ends the sequence empty instead of throwing.
            if (input == null || templatePolicyElement == null)
                yield break;

            var templateRegEnabled = ReflectionUtils.GetField(templatePolicyElement, "m_admRegEnabledValue");
            var templateRegDisabled = ReflectionUtils.GetField(templatePolicyElement, "m_admRegDisabledValue");
            var templateActionEnabled = ReflectionUtils.GetField(templatePolicyElement, "m_actionListOn");
            var templateActionDisabled = ReflectionUtils.GetField(templatePolicyElement, "m_actionListOff");

            var policyState = ReflectionUtils.GetProp(input, "State")?.ToString();

            // Any State other than "Enabled" or "Disabled" leaves both the actions and the
            // registry value null, so only the fallback and item steps can yield anything.
            var templateActions = policyState == "Enabled"
                ? templateActionEnabled
                : policyState == "Disabled"
                    ? templateActionDisabled
                    : null;

            dynamic? templateRegSetting = policyState == "Enabled"
                ? templateRegEnabled
                : policyState == "Disabled"
                    ? templateRegDisabled
                    : null;

            if (templateRegSetting != null)
            {
                var keyPath = templateRegSetting.KeyPath;
                var name = templateRegSetting.Item.Name;
                // The "as uint?" cast turns any data that is not a uint, such as a string, into a
                // null value.
                uint? value = templateRegSetting.Item.Item as uint?;

                yield return MakeRegistrySetting(
                    keyPath: keyPath,
                    valueName: name,
                    value: (int?)value,
                    regType: (regType)(int)templateRegSetting.Item.Type,
                    scope: scope);
            }

            if (templateActions != null)
            {
                // A null or non-enumerable ActionItem property is skipped quietly rather than
                // failing.
                IEnumerable templateActionItems = ReflectionUtils.GetProp(templateActions, "ActionItem") as IEnumerable;

                if (templateActionItems != null)
                {
                    foreach (dynamic templateActionItem in templateActionItems)
                    {
                        var keyPath = ReflectionUtils.GetProp(templateActionItem, "KeyPath") as string;

                        var item = ReflectionUtils.GetProp(templateActionItem, "Item");

                        // Items missing a string key path or an Item are skipped; the rest are
                        // read through dynamic member access.
                        if (keyPath != null && item != null)
                        {
                            yield return MakeRegistrySetting(
                                keyPath: templateActionItem.KeyPath,
                                valueName: templateActionItem.Item.Name,
                                value: (int?)(templateActionItem.Item.Item as uint?),
                                regType: (regType)(int)templateActionItem.Item.Type,
                                scope: scope);
                        }
                    }
                }
            }

            if (templateRegSetting == null && templateActions == null)
            {
                // Both fields must be strings; if either is missing or of another type, the
                // fallback yields nothing.
                if (ReflectionUtils.GetField(templatePolicyElement, "m_strKeyName", false) is string keyName
                    && ReflectionUtils.GetField(templatePolicyElement, "m_strValueName", false) is string valueName)
                {
                    // "Enabled" stores 1, and "Disabled" stores null plus a delete command, so
                    // valueName "Foo" gives "**del.Foo". Any other state gets neither a value nor
                    // a command.
                    object value = policyState == "Enabled" ? (object)(uint)1 : null;

                    yield return MakeRegistrySetting(
                        keyPath: keyName,
                        valueName: valueName,
                        value: value,
                        regType: regType.Number,
                        scope: scope,
                        command: policyState == "Disabled"
                            ? "**del." + valueName
                            : null);
                }
            }

            // Despite the names, enabledItems holds the input's items and disabledItems holds the
            // template's items.
            object[] enabledItems = (ReflectionUtils.GetProp(input, "Items") as IEnumerable)?.OfType<object>().ToArray();
            object[] disabledItems = (ReflectionUtils.GetProp(templatePolicyElement, "Items") as IEnumerable)?.OfType<object>().ToArray();

            // Input items take priority whatever the state, so a disabled policy that has items
            // still goes through the enabled path.
            if (enabledItems != null && enabledItems.Any())
            {
                foreach (var setting in GetEnabledRegistrySettings(
                    items: enabledItems,
                    templateItems: disabledItems,
                    scope: scope))
                {
                    yield return setting;
                }
            }
            else if (policyState == "Disabled")
            {
                // The template items passed here may be null.
                foreach (var setting in GetDisabledRegistrySettings(
                    templateItems: disabledItems,
                    scope: scope))
                {
                    yield return setting;
                }
            }
        }
    }
}
