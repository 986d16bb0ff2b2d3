/*
 * Turns a local group preference entry into a gpoLocalGroupSetting, reading its scalar fields from
 * the entry's Attributes and flattening its Members list into "Action Name" strings. It works by
 * overriding ConvertPreference, SubsectionName and GetXmlTag of PreferenceCommonConverterBase.
 */
using System;
using System.Collections;
using System.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class LocalGroupPreferenceConverter : PreferenceCommonConverterBase
{
    public LocalGroupPreferenceConverter(
        log4net.ILog log, 
        IJsonSerializer jsonSerializer)
        : base(log, jsonSerializer)
    { }

    public override string SubsectionName => ResPath.PreferencesControlPanel;

    protected override gpoPreference ConvertPreference(object input,
        IGpoSettingContext context,
        dynamic actualProperties,
        dynamic attributes)
    {
        // Scalar fields come from actualProperties.Attributes, while the name comes from the
        // separate attributes parameter.
        dynamic props = actualProperties.Attributes;

        // If Members is missing or not enumerable, members stays null. Each item becomes its
        // Action and Name joined by a space, so Action ADD with Name Admins gives "ADD Admins".
        var members = (Get<object>(actualProperties, "Members") as IEnumerable)
            ?.OfType<dynamic>()
            .Select(a => $"{a.Action} {a.Name}")
            .ToArray();

        var setting = new gpoLocalGroupSetting
        {
            name = attributes.name,
            newName = (string)Get<string>(props, "newName"),
            description = (string)Get<string>(props, "description"),
            userAction = (string)Get<string>(props, "userAction"),
            deleteAllUsers = (preferenceSwitchValue?)Get<preferenceSwitchValue?>(props, "deleteAllUsers"),
            deleteAllGroups = (preferenceSwitchValue?)Get<preferenceSwitchValue?>(props, "deleteAllGroups"),
            members = members
        };

        return setting;
    }

    protected override string GetXmlTag(object value)
    {
        // The tag is "Group" whatever value is passed.
        return "Group";
    }
}
