/*
 * Turns administrative-template parts, received as dynamic objects, into registry settings for a
 * given scope. Each part is dispatched on its runtime type name, its private fields are read
 * through ReflectionUtils, and the key, value name, data and type are handed to
 * MakeRegistrySetting. The method is an iterator, so no work happens until the caller enumerates
 * it, and one part can yield zero, one or several settings.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Microsoft.Win32;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;


/// <summary>
/// Represents a class designed to convert Administrative template elements into Active Directory GPO settings.
/// </summary>
/// <seealso cref="GpoSettingConverterBase" />
internal partial class AdmPolicyElementConverter : GpoSettingConverterBase
    {
        /// <summary>
        /// Converts the specified administrative template items into registry settings.
        /// </summary>
        /// <param name="templateItems">The template items.</param>
        /// <param name="scope">The scope.</param>
        /// <returns></returns>
        private IEnumerable<gpoRegistrySetting> ConvertTemplateItems(IEnumerable<dynamic> templateItems, GPOScope scope)
        {
            // Text parts are dropped before the loop and yield no setting.
            var filteredItems = templateItems.Where(a => a.GetType().Name != "PartText");

            foreach (var item in filteredItems)
            {
                // Binds the runtime type name for the switch; a name not listed below yields
                // nothing.
                if (item.GetType().Name is not string partText) continue;

                switch (partText)
                {
                    case "PartNumeric":
                    case "PartLongNumeric":
                    case "PartComboBox":
                    case "PartEditText":
                    case "PartMultiText":
                    case "PartDropDownList":
                        // Each of these parts yields one setting built from the item itself, with
                        // the default registry type and the "**del" marker.
                        yield return MakeRegistrySetting(item, item, default(regType), scope, "**del");
                        break;
                    case "PartCheckBox":
                        ReflectionUtils.GetField(item, "m_admRegEnabledValue", isPublic: false);
                        var disabledValue = ReflectionUtils.GetField(item, "m_admRegDisabledValue", isPublic: false);
                        var keyName = ReflectionUtils.GetField(item, "m_strKeyName", isPublic: false) as string;
                        var valueName = ReflectionUtils.GetField(item, "m_strValueName", isPublic: false) as string;

                        // When a disabled-state value exists, the check box yields only that
                        // setting, taking its key path, name, data and type, with the type cast
                        // through int to regType.
                        if (disabledValue != null)
                        {
                            yield return MakeRegistrySetting(keyPath: disabledValue.KeyPath, valueName: disabledValue.Item.Name, value: disabledValue.Item.Item, regType: (regType)(int)disabledValue.Item.Type, scope: scope);
                            break;
                        }

                        // Otherwise both names are required; for key "K" and name "V" one setting
                        // with marker "**del.V" results.
                        if (keyName == null || valueName == null) break;
                        yield return MakeRegistrySetting(keyName, valueName, null, 0, scope, "**del." + valueName);
                        
                        break;
                    case "PartListBox":
                        var listKeyName = ReflectionUtils.GetField(item, "m_strKeyName", isPublic: false) as string;
                        // Yields one setting per list element, all under the same key, each named
                        // by the element's Item.
                        foreach (dynamic element in (item.Value.Elements as System.Collections.IEnumerable)!)
                        {
                            yield return MakeRegistrySetting(listKeyName!, element.Item as string, null, 0, scope, "**del");
                        }
                        break;
                }   
            }
        }
    }
