using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

/// <summary>
/// Provide a converter for Computer Global Power Options preference settings.
/// </summary>
internal class GlobalPowerOptionPreferenceConverter : PreferenceCommonConverterBase
{
    /// <summary>
    /// Initialiaze an instance of <see cref="GlobalPowerOptionPreferenceConverter"/>.
    /// </summary>
    /// <param name="log">The log provider.</param>
    /// <param name="jsonSerializer">The json serializer.</param>
    public GlobalPowerOptionPreferenceConverter(
        ILog log,
        IJsonSerializer jsonSerializer
    ) : base(log, jsonSerializer) { }

    /// <inheritdoc/>
    public override string SubsectionName => ResPath.PreferencesControlPanel;

    /// <inheritdoc/>
    protected override gpoPreference ConvertPreference(
        dynamic input,
        IGpoSettingContext context,
        dynamic actualProperties,
        dynamic attributes
    )
    {
        // Every setting below is read from the Attributes of the actual properties, while the
        // preference name comes from the outer attributes.
        dynamic props = actualProperties.Attributes;

        // The same converted plan name fills both value and profile, so a standard plan reads as a
        // name in both places and a custom plan shows its raw identifier in both.
        var nameGuid = ConvertPowerOptionNameGuidToName(props);
        // Each Get call names one attribute of the settings file; an attribute that is renamed or
        // misspelled there will not match, so its field is left unset rather than causing an
        // error, assuming Get returns a default for absent attributes.
        return new gpoGlobalPowerOptionPreference()
        {
            name = attributes.name,
            value = nameGuid,
            profile = nameGuid,
            @default = ConvertPrefYesNo(props, "default"),

            requireWakeupPasswordAC =
                Get<preferenceSwitchYesNo>(props, "requireWakePwdAC"),
            requireWakeupPasswordDC =
                Get<preferenceSwitchYesNo>(props, "requireWakePwdDC"),

            // These Hard disk items are on the "dumber" side. The
            // value is a single integer, with 1 being never.
            // Every Other setting represents a number of minutes.
            turnOffHardDiskAfterAC = Get<int?>(props, "turnOffHDAC"),
            turnOffHardDiskAfterDC = Get<int?>(props, "turnOffHDDC"),
            sleepAfterAC = Get<int?>(props, "sleepAfterAC"),
            sleepAfterDC = Get<int?>(props, "sleepAfterDC"),
            allowHybridSleepAC = Get<preferenceSwitchOnOff>(props, "allowHybridSleepAC"),
            allowHybridSleepDC = Get<preferenceSwitchOnOff>(props, "allowHybridSleepDC"),
            hibernateAfterAC = Get<int?>(props, "hibernateAC"),
            hibernateAfterDC = Get<int?>(props, "hibernateDC"),

            lidCloseActionAC = Get<preferencePowerAction>(props, "lidCloseAC"),
            lidCloseActionDC = Get<preferencePowerAction>(props, "lidCloseDC"),
            powerButtonActionAC = Get<preferencePowerAction>(props, "pbActionAC"),
            powerButtonActionDC = Get<preferencePowerAction>(props, "pbActionDC"),
            startMenuActionAC = Get<preferencePowerAction>(props, "strtMenuActionAC"),
            startMenuActionDC = Get<preferencePowerAction>(props, "strtMenuActionDC"),
            linkStatePowerManagementAC = Get<preferencePowerManagement>(props, "linkPwrMgmtAC"),
            linkStatePowerManagementDC = Get<preferencePowerManagement>(props, "linkPwrMgmtDC"),

            minimumProcessorStateAC = Get<int?>(props, "procStateMinAC"),
            minimumProcessorStateDC = Get<int?>(props, "procStateMinDC"),
            maximumProcessorStateAC = Get<int?>(props, "procStateMaxAC"),
            maximumProcessorStateDC = Get<int?>(props, "procStateMaxDC"),

            // NOTE: This and the following items are in seconds,
            // not minutes.
            turnOffDisplayAfterAC = Get<int?>(props, "displayOffAC"),
            turnOffDisplayAfterDC = Get<int?>(props, "displayOffDC"),
            adaptiveDisplayAC = Get<preferenceSwitchOnOff>(props, "adaptiveAC"),
            adaptiveDisplayDC = Get<preferenceSwitchOnOff>(props, "adaptiveDC"),

            // These two represents actions to take when the battery alerts
            criticalBatteryActionAC =
                Get<preferencePowerAction>(props, "critBatActionAC"),
            criticalBatteryActionDC =
                Get<preferencePowerAction>(props, "critBatActionDC"),

            lowBatteryLevelAC = Get<int?>(props, "lowBatteryLvlAC"),
            lowBatteryLevelDC = Get<int?>(props, "lowBatteryLvlDC"),
            criticalBatteryLevelAC = Get<int?>(props, "critBatteryLvlAC"),
            criticalBatteryLevelDC = Get<int?>(props, "critBatteryLvlDC"),

            lowBatteryNotificationAC =
                Get<preferenceSwitchOnOff>(props, "lowBatteryNotAC"),
            lowBatteryNotificationDC =
                Get<preferenceSwitchOnOff>(props, "lowBatteryNotDC"),
            lowBatteryActionAC =
                Get<preferencePowerAction>(props, "lowBatteryActionAC"),
            lowBatteryActionDC =
                Get<preferencePowerAction>(props, "lowBatteryActionDC")
        };
    }

    /// <summary>
    /// Small convert method that handles special cases where we need to
    /// convert the uuid from the xml file into a human readable name.
    /// </summary>
    /// <param name="props"></param>
    /// <returns>The powersettings name</returns>
    static private string ConvertPowerOptionNameGuidToName(dynamic props)
    {
        // Reading the identifier as a string lets the switch compare text, and the
        // null-conditional call keeps a missing attribute from throwing before the default branch.
        dynamic nameGuid = Get<string>(props, "nameGuid");
        // Power setting nameGuids are all upper case
        // Guid translations are from here:
        // https://docs.microsoft.com/windows/win32/power/power-policy-settings
        switch (nameGuid?.ToUpper() as string)
        {
            // Only the three standard plan identifiers get a name here; the comparison runs on the
            // upper-cased text, so a lower-case identifier in the file still matches.
            case "{381B4222-F694-41F0-9685-FF5BB260DF2E}": return "Balanced";
            // Adding another named plan means adding a case here in upper case, because the switch
            // only ever sees upper-cased input.
            case "{8C5E7FDA-E8BF-4A96-9A85-A6E23A8C635C}": return "High Performance";
            case "{A1841308-3541-4FAB-BC81-F71556F20B4A}": return "Power Saver";
            // Any other identifier, including a custom plan, is returned exactly as read, in its
            // original casing, and a missing nameGuid yields null.
            default:
                // Return the origional value from the settings xml file
                return nameGuid;
        }
    }

    /// <inheritdoc/>
    protected override string GetXmlTag(object value)
    {
        // This tag is the same whatever value is passed, so every object this converter handles is
        // written under one element name.
        return "GlobalPowerOptionsV2";
    }
}
