/*
 * Builds registry setting records from administrative-template policy elements. Enabled settings
 * pair each element with the template element that has the same registry-setting base type and
 * UID. Disabled settings come from template elements alone, with a "disable" command. Both paths
 * end in MakeRegistrySetting, which reads key and value names from private template fields. The
 * name-value helpers flatten a list-like element into labelled entries.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Microsoft.GroupPolicy.Reporting;
using ensure = Ensure.That.Ensure;
using StringBuilder = System.Text.StringBuilder;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal partial class AdmPolicyElementConverter: GpoSettingConverterBase
{
    /// <summary>
    /// The query is deferred, so matching and building run only when the result is enumerated; null
    /// results are dropped by the final filter.
    /// </summary>
    internal IEnumerable<gpoRegistrySetting> GetEnabledRegistrySettings(
        object[] items, object[] templateItems, GPOScope scope
    )
    {
        // A template element matches only when its base type name equals the item's, that name is
        // the registry-setting type name, and both carry the same UID; the first match is used.
        return items
                .Select(
                    a => MakeRegistrySetting(
                            a, templateItems?.FirstOrDefault(
                                                     b => b.GetType()
                                                           .BaseType?.Name ==
                                                          a.GetType()
                                                           .BaseType?.Name && b.GetType()
                                                                                   .BaseType
                                                                                   ?.Name ==
                                                          ADMObject.GPO_REGISTRY_SETTING_TYPE_NAME &&
                                                     // NOTE: The text value tends to change a lot,
                                                     //       so we just keep using the UID as PK
                                                     ADMElement.GetUidFromValue(b) ==
                                                     ADMElement.GetUidFromValue(
                                                         a
                                                     )
                                                 ), regType.Number, scope
                        )
                )
                .Where(a => a != null);
    }

    internal IEnumerable<gpoRegistrySetting> GetDisabledRegistrySettings(
        object[] templateItems, GPOScope scope
    )
    {
        // A null or empty templateItems yields nothing.
        if (templateItems == null || !templateItems.Any())
        {
            yield break;
        }

        foreach (var b in templateItems)
        {
            // A new DisabledSetting supplies the value through its Value member, and passing
            // "disable" makes the command "disable.<valueName>".
            var r = MakeRegistrySetting(
                new DisabledSetting(),
                b,
                regType.Number,
                scope,
                "disable"
            );

            // Null results are skipped rather than yielded.
            if (r != null)
            {
                yield return r;
            }
        }
    }

    internal static gpoRegistrySetting MakeRegistrySetting(
        dynamic item, dynamic templateItem, regType regType, GPOScope scope, string command = null
    )
    {
        // Key and value names are read from non-public fields of the template element, so the item
        // only contributes Value; with command "disable" and value name "Foo" the command is
        // "disable.Foo", otherwise null.
        var valueName = ReflectionUtils.GetField(templateItem, "m_strValueName", isPublic: false) as string;

        return MakeRegistrySetting(
            keyPath: ReflectionUtils.GetField(templateItem, "m_strKeyName", isPublic: false) as string,
            valueName: valueName,
            value: item.Value,
            regType: regType,
            scope: scope,
            command: command != null ? $"{command}.{valueName}" : null
        );
    }

    //NOTE: This is a cache to speed things up when retrieving the policy definitions,
    //      as we will be using several times over the same dict
    internal static ConcurrentDictionary<string, dynamic> policyDefinitionsDict = new();
    internal static bool                                   pdDictInitialized    = false;

    internal static dynamic[] ToNameValuePairs(dynamic list)
    {
        var index = 1;
        var r     = list.Elements as IEnumerable;

        // A missing or non-enumerable Elements gives an empty array rather than null.
        if (r == null)
        {
            return Array.Empty<dynamic>();
        }

        // The counter advances only for elements without an Item, so elements with Item null, "X",
        // null are named "#1", "X", "#2"; ToArray runs the query once, fixing that numbering.
        return r.OfType<dynamic>()
                .Select(
                    a =>
                        new[] { a.Item ?? $"#{index++}", a.Data }
                )
                .ToArray();
    }

    internal static string[] ToNameValueStrings(dynamic list)
    {
        dynamic[] e = ToNameValuePairs(list);
        if (e == null)
        {
            return null;
        }

        // Each pair becomes "name: data", so ["#1", 5] gives "#1: 5".
        var r = e.Select(a => $"{a[0]}: {a[1]}");
        return r?.ToArray();
    }
}
