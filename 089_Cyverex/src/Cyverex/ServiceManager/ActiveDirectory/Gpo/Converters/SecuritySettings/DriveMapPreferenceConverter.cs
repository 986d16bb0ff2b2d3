/*
 * Converts a drive-mapping preference, read from dynamic objects, into a gpoDriveMapPreference
 * model. It overrides hooks of PreferenceCommonConverterBase: ConvertPreference builds the model,
 * while SubsectionName and GetXmlTag supply fixed values.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class DriveMapPreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
    : PreferenceCommonConverterBase(log, jsonSerializer)
{
    public override string SubsectionName => ResPath.PreferencesWindowsSettings;

    protected override gpoPreference ConvertPreference(dynamic input, IGpoSettingContext context, 
        dynamic actualProperties, dynamic attributes)
    {
        // Every field except name is read from the Attributes of actualProperties; name comes from
        // the separate attributes argument.
        var props = actualProperties.Attributes;

        // A useLetter of "0" gives Enabled for useFirstAvailable, and any other result of Get
        // gives Disabled; the hide/show settings are read as nullable enums.
        var driveMapPreference = new gpoDriveMapPreference
        {
            name = attributes.name,
            letter = Get<string>(props, "letter"),
            location = Get<string>(props, "path"),
            reconnect = ConvertPrefSwitch(props, "persistent"),
            label = Get<string>(props, "label"),
            connectAs = Get<string>(props, "userName"),
            useFirstAvailable = Get<string>(props, "useLetter") == "0"
                ? preferenceSwitchValue.Enabled
                : preferenceSwitchValue.Disabled,
            hideShowThisDrive = Get<preferenceSwitchHideShow?>(props, "thisDrive"),
            hideShowAllDrives = Get<preferenceSwitchHideShow?>(props, "allDrives")
        };

        return driveMapPreference;
    }

    /// <summary>
    /// Returns "Drive" for every value and ignores the argument.
    /// </summary>
    protected override string GetXmlTag(object value) => "Drive";
}
