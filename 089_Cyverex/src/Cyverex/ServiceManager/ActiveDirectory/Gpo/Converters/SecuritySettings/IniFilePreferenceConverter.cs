/*
 * Converts an INI file preference by copying the path, section, property and value attributes of
 * the actual properties into a gpoIniFilePreference, and tags every result as "Ini".
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class IniFilePreferenceConverter : PreferenceCommonConverterBase
{
    public IniFilePreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
        : base(log, jsonSerializer)
    {
    } 

    public override string SubsectionName => ResPath.PreferencesWindowsSettings;

    protected override gpoPreference ConvertPreference(object input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
    {
        dynamic properties = actualProperties.Attributes;
        
        // The path fills both name and targetPath. The input object and the context are not read
        // here.
        var result = new gpoIniFilePreference
        {
            name = properties.path,
            targetPath = properties.path,
            sectionName = properties.section,
            propertyName = properties.property,
            propertyValue = properties.value,
        };

        return result;
    }

    protected override string GetXmlTag(object value)
    {
        return "Ini";
    }
}
