/*
 * Turns the filled-in parts of an administrative-template policy into registry settings.
 * ConvertItems walks an array of configured parts alongside a parallel array of their template
 * definitions. It picks a registry value type from each part's runtime type name and yields
 * gpoRegistrySetting objects through MakeRegistrySetting. Check boxes, drop-down lists and list
 * boxes read private template fields by reflection to find the key, the value name and the data.
 * The numeric, text and combo-box parts pass the part and its template straight to
 * MakeRegistrySetting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    internal partial class AdmPolicyElementConverter : GpoSettingConverterBase
    {
        /// <summary>
        /// Lazy iterator, so nothing runs until the result is enumerated. templateItems is indexed
        /// with the same i as items, so it must hold at least as many entries, in the same order.
        /// </summary>
        private IEnumerable<gpoRegistrySetting> ConvertItems(object[] items, object[] templateItems, GPOScope scope)
        {
            // A null or empty items array yields no settings.
            if (items == null || !items.Any())
                yield break;

            var n = items?.Count();
            for (int i = 0; i < n; i++)
            {
                dynamic item = items[i];

                dynamic templateItem = templateItems[i];

                // Text parts produce no setting, and any type name not matched by the switch below
                // is passed over in the same way.
                if (item.GetType().Name == "PartText")
                    continue;
                switch (item.GetType().Name as string)
                {
                    case "PartNumeric":
                        yield return MakeRegistrySetting(item, templateItem, regType.Number, scope);
                        break;
                    case "PartLongNumeric":
                        yield return MakeRegistrySetting(item, templateItem, regType.LongNumber, scope);
                        break;
                    case "PartComboBox":
                    case "PartEditText":
                        yield return MakeRegistrySetting(item, templateItem, regType.String, scope);
                        break;
                    case "PartMultiText":
                        yield return MakeRegistrySetting(item, templateItem, regType.MultiString, scope);
                        break;
                    case "PartCheckBox":
                        {
                            // The template keeps a separate explicit value and action list for
                            // each state. Only "Enabled" and "Disabled" select one, so any other
                            // state gets nothing from them.
                            var reflectionvalueOn = ReflectionUtils.GetField(templateItem, "m_admRegEnabledValue", isPublic: false);
                            var reflectionvalueOff = ReflectionUtils.GetField(templateItem, "m_admRegDisabledValue", isPublic: false);

                            var reflectionActionListOn = ReflectionUtils.GetField(templateItem, "m_actionListOn", isPublic: false);
                            var reflectionActionListOff = ReflectionUtils.GetField(templateItem, "m_actionListOff", isPublic: false);

                            string keyName = ReflectionUtils.GetField(templateItem, "m_strKeyName", isPublic: false) as string;
                            string valueName = ReflectionUtils.GetField(templateItem, "m_strValueName", isPublic: false) as string;

                            var reflectionRs = item.State?.ToString() == "Enabled" ? reflectionvalueOn : (item.State?.ToString() == "Disabled" ? reflectionvalueOff : null);
                            // Without an explicit value for the state, the template's key and
                            // value names are used. Enabled writes the number 1. Disabled passes a
                            // null value and, as the last argument, the value name with a "**del."
                            // prefix, so valueName "Foo" becomes "**del.Foo".
                            if (reflectionRs != null)
                                yield return MakeRegistrySetting(keyPath: reflectionRs.KeyPath, valueName: reflectionRs.Item.Name, value: reflectionRs.Item.Item, regType: (regType)(int)reflectionRs.Item.Type, scope: scope);
                            else if (keyName != null && valueName != null)
                                yield return MakeRegistrySetting(keyName, valueName, item.State?.ToString() == "Enabled" ? (object)1u : null, regType.Number, scope, item.State?.ToString() == "Disabled" ? "**del." + valueName : null);

                            // The action list for the same state can add further settings after
                            // the check box's own one. Action items lacking a key path or a value
                            // are skipped.
                            var reflectionActionList = item.State?.ToString() == "Enabled" ? reflectionActionListOn : (item.State?.ToString() == "Disabled" ? reflectionActionListOff : null);
                            if (reflectionActionList != null)
                            {
                                var actionItems = ReflectionUtils.GetProp(reflectionActionList, "ActionItem") as IEnumerable;
                                if (actionItems != null)
                                {
                                    foreach (dynamic action in actionItems)
                                    {
                                        var kp = ReflectionUtils.GetProp(action, "KeyPath") as string;
                                        var actionValue = ReflectionUtils.GetProp(action, "Item");
                                        if (kp != null && actionValue != null)
                                            yield return MakeRegistrySetting(keyPath: kp, valueName: actionValue.Name, value: actionValue.Item, regType: (regType)(int)actionValue.Type, scope: scope);
                                    }
                                }
                            }
                        }

                        break;
                    case "PartDropDownList":
                        {
                            // An unselected drop-down yields nothing and the loop moves straight
                            // to the next part.
                            if (item.Value == null)
                                continue;

                            var itemName = item.Value.Name;
                            var itemList = ReflectionUtils.GetField(templateItem, "ItemList", isPublic: false)?.Item;
                            // Matches the selected entry against the template's item list by name.
                            // First throws if no entry has that name.
                            dynamic policyRegSetting = (itemList as IEnumerable).OfType<object>().First(new Func<object, bool>(r => (string)((dynamic)r).Name == (string)itemName));
                            var regKey = ReflectionUtils.GetField(policyRegSetting, "m_regSetting", isPublic: false);
                            ReflectionUtils.GetField(policyRegSetting, "m_actionList", isPublic: false);
                            // A matched entry with no registry setting yields nothing.
                            if (regKey != null)
                                yield return MakeRegistrySetting(keyPath: regKey.KeyPath, valueName: regKey.Item.Name, value: regKey.Item.Item, regType: (regType)(int)regKey.Item.Type, scope: scope);
                        }
                        break;
                    case "PartListBox":
                        {
                            var keyPath = ReflectionUtils.GetField(templateItem, "m_strKeyName", isPublic: false) as string;
                            var valuePrefix = templateItem.ValuePrefix as string;
                            // Each element's value name is element.Item when present. Otherwise it
                            // is the prefix plus a counter starting at 1, or the element's data
                            // when there is no prefix. For example, prefix "Srv" with three
                            // unnamed elements gives Srv1, Srv2 and Srv3. The counter only
                            // advances when the prefix is used.
                            int iteration = 1;
                            foreach (dynamic element in item.Value.Elements as IEnumerable)
                            {
                                string vl = element.Item as string ?? (valuePrefix == null ? element.Data as string : $"{valuePrefix}{iteration++}");
                                // Every list element becomes a string value whose data is the
                                // element's Data, all under the one template key.
                                yield return MakeRegistrySetting(keyPath, vl, element.Data as string, regType.String, scope, null);
                            }
                        }
                        break;
                }
            }

        }
    }
}
