/*
 * Defines a settings model for global power options that derives from gpoPreference and tags
 * itself with its schema type name when constructed. No property has a field of its own: each
 * getter calls GetMember with a type argument matching the property, and each setter passes the
 * value to SetMember. Most settings come in pairs with AC and DC suffixes, so one logical option
 * is set through two independent properties. Switch-like options use small enum types, actions
 * share preferencePowerAction, and timeouts and levels are plain nullable integers.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoGlobalPowerOptionPreference : gpoPreference
{
    /// <summary>
    /// The gpoPreference base constructor runs first, then SetObjectType stamps the type name, so
    /// the name is present before any caller assigns a property.
    /// </summary>
    public gpoGlobalPowerOptionPreference()
    {
        this.SetObjectType("microsoft.ad.gpoGlobalPowerOptionPreference");
    }

    /// <summary>
    /// A reference-typed member, so GetMember is called with plain string while the property itself
    /// is declared string?.
    /// </summary>
    public string? profile { get => GetMember<string>(); set => SetMember(value); }
    /// <summary>
    /// The @ prefix is needed because default is a C# keyword; the member is still named default
    /// without the prefix.
    /// </summary>
    public preferenceSwitchYesNo? @default { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    /// <summary>
    /// Each AC/DC pair is read and written separately, so setting the AC member leaves its DC
    /// partner unchanged.
    /// </summary>
    public preferenceSwitchYesNo? requireWakeupPasswordAC { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? requireWakeupPasswordDC { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    /// <summary>
    /// Nullable int, so a caller can leave a timeout out entirely rather than supply a number; the
    /// class applies no range check and accepts any int.
    /// </summary>
    public int? turnOffHardDiskAfterAC { get => GetMember<int?>(); set => SetMember(value); }
    public int? turnOffHardDiskAfterDC { get => GetMember<int?>(); set => SetMember(value); }
    public int? sleepAfterAC { get => GetMember<int?>(); set => SetMember(value); }
    public int? sleepAfterDC { get => GetMember<int?>(); set => SetMember(value); }
    public preferenceSwitchOnOff? allowHybridSleepAC { get => GetMember<preferenceSwitchOnOff?>(); set => SetMember(value); }
    public preferenceSwitchOnOff? allowHybridSleepDC { get => GetMember<preferenceSwitchOnOff?>(); set => SetMember(value); }
    public int? hibernateAfterAC { get => GetMember<int?>(); set => SetMember(value); }
    public int? hibernateAfterDC { get => GetMember<int?>(); set => SetMember(value); }
    /// <summary>
    /// Lid close, power button, start menu and both battery actions all use preferencePowerAction,
    /// so one enum value means the same action wherever it appears.
    /// </summary>
    public preferencePowerAction? lidCloseActionAC { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
    public preferencePowerAction? lidCloseActionDC { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
    public preferencePowerAction? powerButtonActionAC { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
    public preferencePowerAction? powerButtonActionDC { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
    public preferencePowerAction? startMenuActionAC { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
    public preferencePowerAction? startMenuActionDC { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
    /// <summary>
    /// The only members typed preferencePowerManagement.
    /// </summary>
    public preferencePowerManagement? linkStatePowerManagementAC { get => GetMember<preferencePowerManagement?>(); set => SetMember(value); }
    public preferencePowerManagement? linkStatePowerManagementDC { get => GetMember<preferencePowerManagement?>(); set => SetMember(value); }
    /// <summary>
    /// Minimum and maximum processor states are independent ints; nothing here keeps the minimum at
    /// or below the maximum.
    /// </summary>
    public int? minimumProcessorStateAC { get => GetMember<int?>(); set => SetMember(value); }
    public int? minimumProcessorStateDC { get => GetMember<int?>(); set => SetMember(value); }
    public int? maximumProcessorStateAC { get => GetMember<int?>(); set => SetMember(value); }
    public int? maximumProcessorStateDC { get => GetMember<int?>(); set => SetMember(value); }
    public int? turnOffDisplayAfterAC { get => GetMember<int?>(); set => SetMember(value); }
    public int? turnOffDisplayAfterDC { get => GetMember<int?>(); set => SetMember(value); }
    public preferenceSwitchOnOff? adaptiveDisplayAC { get => GetMember<preferenceSwitchOnOff?>(); set => SetMember(value); }
    public preferenceSwitchOnOff? adaptiveDisplayDC { get => GetMember<preferenceSwitchOnOff?>(); set => SetMember(value); }
    public preferencePowerAction? criticalBatteryActionAC { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
    public preferencePowerAction? criticalBatteryActionDC { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
    /// <summary>
    /// Low and critical battery levels are set separately, and their relative order is not enforced
    /// by this class.
    /// </summary>
    public int? lowBatteryLevelAC { get => GetMember<int?>(); set => SetMember(value); }
    public int? lowBatteryLevelDC { get => GetMember<int?>(); set => SetMember(value); }
    public int? criticalBatteryLevelAC { get => GetMember<int?>(); set => SetMember(value); }
    public int? criticalBatteryLevelDC { get => GetMember<int?>(); set => SetMember(value); }
    public preferenceSwitchOnOff? lowBatteryNotificationAC { get => GetMember<preferenceSwitchOnOff?>(); set => SetMember(value); }
    public preferenceSwitchOnOff? lowBatteryNotificationDC { get => GetMember<preferenceSwitchOnOff?>(); set => SetMember(value); }
    /// <summary>
    /// Low battery action pairs with lowBatteryNotification above; either can be set without the
    /// other.
    /// </summary>
    public preferencePowerAction? lowBatteryActionAC { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
    public preferencePowerAction? lowBatteryActionDC { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
}
