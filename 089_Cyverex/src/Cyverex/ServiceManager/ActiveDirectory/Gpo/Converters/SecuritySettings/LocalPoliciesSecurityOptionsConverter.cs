/*
 * Turns one local security option item from a Group Policy report object into a gpoSecurityOptions
 * record. It reads the item's Name, Data and Display members through the base class helpers and
 * dynamic access, then builds a display name. It copies the raw data into the typed setting field
 * that matches its runtime type, then maps the display item onto state, number, string or indexed
 * key/value entries. System-access names are rendered by a renderer type loaded from the input's
 * own assembly, which is created once and cached on the converter. Known system-access keys then
 * get a state or string value derived from the raw setting.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class LocalPoliciesSecurityOptionsConverter : GpoSettingConverterBase
{
    /// <summary>
    /// Set lazily by GetSystemAccessPolicyRenderer and reused for every later input to this
    /// converter instance. It is built from the assembly of the first input that needed it.
    /// </summary>
    private object _renderer = null;

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        dynamic? display = GetObject(input, "Display");
        dynamic? units = display?.Units;
        object? data = Get<object>(input, "Data");
        // A "Strings" wrapper is unwrapped to its Value array so that the data switch below can
        // match it as string[].
        if (data != null && data.GetType().Name == "Strings")
        {
            data = Get<string[]>(data, "Value");
        }

        object? name = Get<object>(input, "Name");
        if (name?.GetType()?.Name == "LocalPoliciesSystemAccessName")
        {
            // The display text for system-access names comes from the renderer's GetCellItem,
            // called with the input and index 0u.
            name = ReflectionUtils.Invoke(GetSystemAccessPolicyRenderer(input), "GetCellItem", new object[] { input, 0u })
                .ToString();
        }
        else if (!string.IsNullOrWhiteSpace(display?.Name))
        {
            name = display?.Name;
        }
        else
        {
            name = Get<string>(input, "Name");
        }
        if (!string.IsNullOrWhiteSpace(units))
        {
            // For example, a name of "Lockout duration" with units "minutes" becomes "Lockout
            // duration (minutes)".
            name = $"{name} ({units})";
        }

        // keyName keeps the raw Name, which UpdateKnownSystemAccessName later tries to parse as a
        // localPoliciesSystemAccessName.
        gpoSecurityOptions result = new()
        {
            keyName = Get<string>(input, "Name"),
            name = name?.ToString(),
            path = string.Join('/', context.Path, ResPath.LocalSecurityOptions),
        };

        // Null data, or data of any type not listed, leaves every setting field unset.
        switch (data)
        {
            case uint num:
                result.settingNumber = (int)num;
                break;

            case bool status:
                result.settingBool = status;
                break;

            case string value:
                result.settingString = value;
                break;

            case string[] values:
                result.settingStrings = values;
                break;

            case byte[] binary:
                result.binary = binary;
                break;
        }
        // This must run after the data switch, because it reads settingNumber and settingString.
        // It also runs before the display switch, so a bool display item can still overwrite the
        // state set here.
        UpdateKnownSystemAccessName(result);

        dynamic? info = display?.Item;
        switch (info)
        {
            case bool flag_bool:
                result.state = flag_bool ? policyState.Enabled : policyState.Disabled;
                break;
            case uint flag_uint:
                result.number = (int)flag_uint;
                break;
            case int flag_int:
                result.number = flag_int;
                break;
            case string flag_str:
                result.stringValue = flag_str;
                break;

            default:
                // Null or any other non-dictionary item leaves the result unchanged.
                if (info is not IDictionary<string, object> dict)
                {
                    break;
                }
                if (dict.ContainsKey("Field"))
                {
                    // Each Field entry becomes _0, _1 and so on, with a paired
                    // "@cyverex.schema.displayName" entry holding its Name. A Value that is
                    // missing or not a bool counts as Disabled.
                    int i = 0;
                    foreach (var v in (info.Field as IEnumerable).OfType<dynamic>())
                    {
                        var key = $"_{i++}";
                        var v_bool = v.Value as bool? ?? false;
                        result.Set(key, v_bool ? policyState.Enabled : policyState.Disabled);
                        result.Set($"{key}@cyverex.schema.displayName", v.Name);
                    }
                }
                else if (info.TypeName == "Strings")
                {
                    result.multiString = (info.Value as IEnumerable)?
                        .OfType<string>()?
                        .ToArray();
                }
                else
                {
                    // Other dictionaries are flattened in enumeration order. Each key becomes the
                    // display name and each value is stored as its string form.
                    int i = 0;
                    foreach (var kvp in dict)
                    {
                        var key = $"_{i++}";
                        result.Set(key, kvp.Value?.ToString());
                        result.Set($"{key}@cyverex.schema.displayName", kvp.Key);
                    }
                }
                break;
        }

        return result;
    }

    private object GetSystemAccessPolicyRenderer(object input)
    {
        if (_renderer != null)
        {
            return _renderer;
        }

        var utils = new ReflectionUtils(input.GetType().Assembly);
        // The renderer is built with the "Machine" settings context.
        var context = utils.GetSettingsContext("Machine");
        const string ns = "Microsoft.GroupPolicy.Reporting.Html.Settings.Windows.Security.Local.Options";
        _renderer = utils.New($"{ns}.SystemAccessPolicyRenderer", context);
        return _renderer;
    }

    private void UpdateKnownSystemAccessName(gpoSecurityOptions result)
    {
        // A key name that does not parse leaves the result unchanged.
        if (!Enum.TryParse<localPoliciesSystemAccessName>(result.keyName, out var sysAccessName))
        {
            return;
        }
        switch (sysAccessName)
        {
            case localPoliciesSystemAccessName.NewAdministratorName:
            case localPoliciesSystemAccessName.NewGuestName:
                result.stringValue = result.settingString;
                break;

            case localPoliciesSystemAccessName.EnableAdminAccount:
            case localPoliciesSystemAccessName.EnableGuestAccount:
            case localPoliciesSystemAccessName.LSAAnonymousNameLookup:
            case localPoliciesSystemAccessName.ForceLogoffWhenHourExpire:
                // For example, settingNumber 1 gives Enabled, 0 gives Disabled, and a null
                // settingNumber (no uint data) gives NotConfigured.
                result.state = result.settingNumber switch
                {
                    null => policyState.NotConfigured,
                    1 => policyState.Enabled,
                    _ => policyState.Disabled,
                };
                break;
        }
    }
}
