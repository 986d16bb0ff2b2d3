/*
 * Converts one administrative-template policy object, read through reflection and dynamic access,
 * into a gpoAdmPolicy carrying its name, state, category path and matched registry settings. The
 * policy-definition dictionary is initialised from the context's extension before the matching
 * template element is looked up. The policy's presentation parts are then walked in step with the
 * template's items. Each non-text part gets a value name and stores its value, a display name and
 * an OData type annotation on the result. Text parts store nothing but label the unnamed parts
 * after them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    partial class AdmPolicyElementConverter : GpoSettingConverterBase
    {
        public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
        {
            InitializePolicyDefinitionDict(context.GPOExtension);

            var templateElement = GetTemplatePolicyElement(input);

            gpoAdmPolicy rv = new()
            {
                name = Get<string>(input, "Name"),
                state = Get(input, "State", policyState.NotConfigured),
                path = string.Join("/", context.Path, ResPath.AdmTemplates, Get<string>(input, "Category")),
                registrySettings = MatchRegistrySettings(input, templateElement, context.GPOScope).ToArray(),
            };

            var inputItems = (ReflectionUtils.GetProp(input, "Items") as IEnumerable)?.OfType<object>().ToArray();
            // Input parts and template items are paired by position, so the i-th input item reads
            // the i-th template item.
            var templateItems = (ReflectionUtils.GetProp(templateElement, "Items") as IEnumerable)?.OfType<object>().ToArray();

            // Value names shared by several matched registry settings; these get a key-name prefix
            // below, and lookups into the set ignore case.
            var dupValueNames = rv.registrySettings.GroupBy(a => a.valueName).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

            string lastItemNameText = null;
            int tmplItemIdx = 0;

            if (inputItems != null && inputItems.Any())
            {
                foreach (dynamic item in inputItems)
                {
                    var _itemName = item.Name as string;
                    // An unnamed part takes the label of the latest text part, e.g. text "Size:"
                    // followed by an unnamed numeric part labels it "Size".
                    var itemName = string.IsNullOrEmpty(_itemName) ? lastItemNameText : _itemName;
                    // Whitespace is trimmed first, then colons and dots at either end, so " Max
                    // size: " becomes "Max size".
                    var itemNameText = itemName?.ToString()?.Trim().Trim(':', '.');
                    // The index advances for every input item, text parts included, to keep both
                    // sequences aligned.
                    var templateItem = templateItems[tmplItemIdx++];

                    if (item.GetType().Name == "PartText")
                    {
                        lastItemNameText = item.Name;
                    }
                    else
                    {
                        // Value and key names come from private fields of the template item.
                        string valueName = ReflectionUtils.GetField(templateItem, "m_strValueName", isPublic: false) as string;
                        string keyName = ReflectionUtils.GetField(templateItem, "m_strKeyName", isPublic: false) as string;

                        // try filename of registry key path for value name
                        if (string.IsNullOrEmpty(valueName) && !string.IsNullOrEmpty(keyName))
                        {
                            // With no value name, the last segment of the registry key path is
                            // used instead.
                            valueName = Path.GetFileName(keyName);
                        }

                        // Use MD5 of display name as last resort
                        if (string.IsNullOrEmpty(valueName))
                        {
                            // Hashing the display text yields a name that stays the same for the
                            // same label.
                            valueName = ("md5" + ComputeMD5(itemNameText));
                        }

                        // append filename for dupes
                        if (dupValueNames.Contains(valueName))
                        {
                            // A duplicated name "Enabled" under a key ending in "Foo" becomes
                            // "Foo_Enabled".
                            valueName = Path.GetFileName(keyName) + "_" + valueName;
                        }

                        // The display name is stored under the value name plus a suffix, beside
                        // the value itself.
                        rv.Set(valueName + "@cyverex.schema.displayName", itemNameText);

                        // Parts are dispatched by runtime type name; unlisted types keep only the
                        // display name.
                        switch (item.GetType().Name as string)
                        {
                            case "PartCheckBox":
                                rv.Set(valueName, item.State?.ToString());
                                rv.Set(valueName + "@odata.type", "#String");
                                break;
                            case "PartEditText":
                            case "PartComboBox":
                                rv.Set(valueName, (string)item.Value);
                                rv.Set(valueName + "@odata.type", "#String");
                                break;
                            case "PartNumeric":
                                rv.Set(valueName, (int)item.Value);
                                rv.Set(valueName + "@odata.type", "#Int32");
                                break;
                            case "PartLongNumeric":
                                rv.Set(valueName, (long)item.Value);
                                rv.Set(valueName + "@odata.type", "#Int64");
                                break;
                            case "PartListBox":
                                rv.Set(valueName, ToNameValueStrings(item.Value));
                                rv.Set(valueName + "@odata.type", "#Collection(String)");
                                break;
                            case "PartDropDownList":
                                // Stores the chosen entry's Name, or the part's State when no
                                // entry is selected.
                                rv.Set(valueName, item.Value != null ? item.Value.Name : item.State);
                                rv.Set(valueName + "@odata.type", "#String");
                                break;
                            case "PartMultiText":
                                rv.Set(valueName, item.Value as string[]);
                                rv.Set(valueName + "@odata.type", "#Collection(String)");
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            return rv;
        }
    }
}
