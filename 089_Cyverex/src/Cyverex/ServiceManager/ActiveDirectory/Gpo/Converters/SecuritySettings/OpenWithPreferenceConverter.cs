/*
 * Maps a Group Policy "OpenWith" preference entry into a gpoOpenWithPreference model, filed under
 * the control panel preferences subsection.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.Configuration.Contracts;
using log4net;

internal class OpenWithPreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
    : PreferenceCommonConverterBase(log, jsonSerializer)
{
    public override string SubsectionName => ResPath.PreferencesControlPanel;

    protected override gpoPreference ConvertPreference(
        dynamic input,
        IGpoSettingContext context,
        dynamic actualProperties,
        dynamic attributes)
    {
        // The name comes from the entry's outer attributes, while the extension and application
        // path come from the nested Attributes of its properties element.
        var properties = actualProperties.Attributes;

        var result = new gpoOpenWithPreference
        {
            name = attributes.name,
            fileExtension = properties.fileExtension,
            applicationPath = properties.applicationPath
        };

        return result;
    }

    protected override string GetXmlTag(object value)
    {
        // The same tag is returned whatever value is passed in.
        return "OpenWith";
    }
}
