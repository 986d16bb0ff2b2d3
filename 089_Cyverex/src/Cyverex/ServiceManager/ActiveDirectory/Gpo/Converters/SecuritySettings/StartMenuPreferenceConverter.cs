/*
 * Turns a start menu preference object from a group policy report into a gpoStartMenuSetting by
 * reflecting into the report assembly that defined the input. It builds a settings context and a
 * start menu template from that assembly. It then walks three sections of the template and asks
 * each property for its value against the input. Non-null values are stored under their label,
 * prefixed by the section title when one resolves. Each section's items land on the result under a
 * lower-cased field name.
 */
#nullable enable
using System.Collections.Generic;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class StartMenuPreferenceConverter
    : PreferenceCommonConverterBase
{
    public StartMenuPreferenceConverter(ILog log, IJsonSerializer jsonSerializer) : base(log, jsonSerializer)
    {
    }

    public override string SubsectionName => ResPath.PreferencesControlPanel;

    protected override gpoPreference? ConvertPreference(object input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
    {
        gpoStartMenuSetting result = new()
        {
            name = attributes.name
        };

        // Every report type used below is looked up in the assembly that defined input, not in a
        // referenced one.
        ReflectionUtils assembly = new(input.GetType().Assembly);

        object dataSource = assembly.GetEnumValue("Microsoft.GroupPolicy.Reporting.Html.SettingsDataSource", "Gpo");

        object gpoScope = assembly.GetEnumValue("Microsoft.GroupPolicy.Reporting.GPOScope", "User");

        dynamic jsContext = assembly.New("Microsoft.GroupPolicy.Reporting.Html.SettingsContext", dataSource, gpoScope, true);

        object jsTemplate = assembly.New("Microsoft.GroupPolicy.Reporting.Html.Settings.ControlPanel.StartMenu.StartMenuTemplate", jsContext);

        // Keys are template member names read by reflection; values become the result's field
        // names.
        Dictionary<string, string> sections = new()
        {
            {"StartMenuGeneralSection", "general" },
            {"StartMenuVistaAdvancedSection", "advanced" },
            {"StartMenuVistaClassicSection", "classic" },
        };

        foreach (var section in sections)
        {
            object? startMenuSection = jsTemplate.GetReflectionValue(section.Key);
            GraphObject items = new();

            string? titleRes = startMenuSection.GetReflectionValue("TitleResourceID")?.ToString();
            string? title = titleRes != null
                ? assembly.InvokeStatic("Microsoft.GroupPolicy.Reporting.Html.HtmlItem", "CreateResStringItem", null, titleRes)?.ToString()
                : null;

            foreach (object property in startMenuSection.GetReflectionValue("Properties") as System.Collections.IEnumerable)
            {
                // GetValue needs both the shared context and the input; a null answer means the
                // property is skipped.
                dynamic state = ReflectionExtension.Invoke(property, "GetValue", jsContext, input);

                if (state != null)
                {
                    string? label = property.GetReflectionValue("Label")?.ToString();

                    if (label != null)
                    {
                        if (!string.IsNullOrEmpty(title))
                        {
                            // For example, title "Taskbar " and label "Lock" give "Taskbar /
                            // Lock".
                            label = title.Trim() + " / " + label;
                        }
                        items.Set(label, state.ToString());
                    }
                }
            }

            var itemNodes = items.DumpToArray();

            // A section with no items is set to null rather than to an empty array.
            result.Set(section.Value.ToLower(), itemNodes.Length == 0 ? null : itemNodes, false);
        }

        return result;
    }

    protected override string GetXmlTag(object value)
    {
        // Any other type name is used unchanged as the tag.
        return value.GetType().Name switch
        {
            "StartMenuGPOSetting" => "StartMenu",
            "StartMenuGPOSettingVista" => "StartMenuVista",
            _ => value.GetType().Name,
        };
    }
}
