/*
 * Builds a gpoPowerSchemeLegacyXP model from a dynamic GPO power scheme preference by overriding
 * hooks of PreferenceCommonConverterBase, which also receives the shared logger and JSON
 * serializer.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

class PowerSchemeLegacyXPPreferenceConverter
: PreferenceCommonConverterBase
{
    public PowerSchemeLegacyXPPreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
    : base(log, jsonSerializer)
    {
    }

    /// <summary>
    /// Places this converter under the Control Panel preferences subsection.
    /// </summary>
    public override string SubsectionName
        => ResPath.PreferencesControlPanel;

    protected override gpoPreference ConvertPreference(dynamic input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
    {
        // The default flag and timeouts come from actualProperties.Attributes, while the name
        // comes from the separate attributes argument.
        var properties = actualProperties.Attributes;

        // Each setting is read as an AC (mains) and DC (battery) pair of nullable ints.
        var result = new gpoPowerSchemeLegacyXP
        {
            name = (string)attributes.name,
            @default = ConvertPrefYesNo(properties, "default"),
            turnOffMonitorAC = Get<int?>(properties, "monitorAc"),
            turnOffMonitorDC = Get<int?>(properties, "monitorDc"),
            turnOffHardDisksAC = Get<int?>(properties, "hardDiskAc"),
            turnOffHardDisksDC = Get<int?>(properties, "hardDiskDc"),
            standbyAC = Get<int?>(properties, "standbyAc"),
            standbyDC = Get<int?>(properties, "standbyDc"),
            hibernateAC = Get<int?>(properties, "hibernateAc"),
            hibernateDC = Get<int?>(properties, "hibernateDc"),
        };

        return result;
    }

    /// <summary>
    /// The tag is always "PowerScheme", whatever value is passed.
    /// </summary>
    protected override string GetXmlTag(dynamic value) => "PowerScheme";
}
