/*
 * Builds a gpoIEPreference from an Internet Explorer preference setting. It loads the Group Policy
 * reporting types from the input's own assembly through reflection and creates an
 * InternetGroupTemplate for the setting's IE version. It then walks the template's seven section
 * lists. For each item, every property value read from the input becomes an entry keyed by its
 * label, prefixed with the item's title. Each section's entries are stored under the section name
 * in lowercase without "Sections". GetXmlTag maps the input type name to a short tag.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using System.Collections;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class IEPreferenceConverter : PreferenceCommonConverterBase
{
    public IEPreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
        : base(log, jsonSerializer)
    {
    }

    public override string SubsectionName => ResPath.PreferencesControlPanel;

    protected override gpoPreference ConvertPreference(object input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
    {
        var result = new gpoIEPreference
        {
            name = attributes.name
        };

        // Using reflection in order to decouple in-box Microsoft Assemblies from build
        var reflect = new ReflectionUtils(input.GetType().Assembly);

        // Function to create template of common preference settings
        var settingsDataSourceGpo = reflect.GetEnumValue("Microsoft.GroupPolicy.Reporting.Html.SettingsDataSource", "Gpo");
        var gpoScopeUser = reflect.GetEnumValue("Microsoft.GroupPolicy.Reporting.GPOScope", "User");
        var preferenceSettingsContext = reflect.New("Microsoft.GroupPolicy.Reporting.Html.SettingsContext", settingsDataSourceGpo, gpoScopeUser, true);
        // The type name check sets the template flags: for an IE10 setting the fourth argument is
        // false and the fifth true, and for any other version the reverse.
        var inboxSettingIsIe10OrHigher = input.GetType().Name.Contains("InternetGPOSettingIE10");

        // The same SettingsContext is passed both to this template and later to every GetValue
        // call, so it must be built first.
        object generatedIESettings = reflect.New(
            "Microsoft.GroupPolicy.Reporting.Html.Settings.ControlPanel.Internet.InternetGroupTemplate",
            preferenceSettingsContext,
            "Settings.ControlPanel.Internet.IE10GroupTitle",
            !inboxSettingIsIe10OrHigher,
            inboxSettingIsIe10OrHigher);

        var sectionNames = new[]
        {
            "GeneralSections",
            "SecuritySections",
            "PrivacySections",
            "ContentSections",
            "ConnectionsSections",
            "ProgramsSections",
            "AdvancedSections"
        };

        foreach (var eachName in sectionNames)
        {
            var eachSection = generatedIESettings.GetReflectionValue(eachName) as IEnumerable;
            var data = new GraphObject();

            foreach (var eachItem in eachSection)
            {
                var titleResourceID = eachItem.GetReflectionValue("TitleResourceID")?.ToString();
                // titlePrefix stays null when the item has no TitleResourceID; otherwise it is the
                // string returned by the static CreateResStringItem.
                var titlePrefix = titleResourceID != null
                    ? reflect.InvokeStatic(
                            "Microsoft.GroupPolicy.Reporting.Html.HtmlItem",
                            "CreateResStringItem",
                            null,
                            titleResourceID)?.ToString()
                    : default;

                foreach (var eachAction in eachItem.GetReflectionValue("Properties") as IEnumerable)
                {
                    // GetValue reads this property's value out of the given input through the
                    // shared context; a null result or a property without a label adds no entry.
                    var keyValue = ReflectionExtension.Invoke(eachAction, "GetValue", preferenceSettingsContext, input);

                    if (keyValue != null)
                    {
                        var key = eachAction.GetReflectionValue("Label")?.ToString();

                        if (key != default)
                        {
                            if (!string.IsNullOrEmpty(titlePrefix))
                            {
                                // For example, a title of " Home page " and a label of "Address"
                                // give the key "Home page / Address".
                                key = $"{titlePrefix.Trim()} / {key}";
                            }

                            data.Set(key, keyValue.ToString());
                        }
                    }
                }
            }

            // The key is derived from the section name, so "AdvancedSections" becomes "advanced".
            // An empty dump is stored as default instead of an empty array.
            var value = data.DumpToArray();

            // Note the web interface (ConvertTo-GPOReport) will NOT add an empty XML tags of any kind
            result.Set($"{eachName.Replace("Sections", string.Empty).ToLower()}", value.Length > 0 ? value : default);
        }

        return result;
    }

    protected override string GetXmlTag(object value)
    {
        // The four known IE setting types map to short tags; any other type name is returned
        // unchanged as its own tag.
        switch (value.GetType().Name)
        {
            case "InternetGPOSetting":
                return "Internet";
            case "InternetGPOSettingIE7":
                return "IE7";
            case "InternetGPOSettingIE8":
                return "IE8";
            case "InternetGPOSettingIE10":
                return "IE10";
            default:
                return value.GetType().Name;
        }
    }
}
