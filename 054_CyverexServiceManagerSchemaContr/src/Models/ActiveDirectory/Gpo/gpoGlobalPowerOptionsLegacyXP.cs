/*
 * Models legacy global power options as a gpoPreference subclass whose constructor sets its schema
 * type name, with each property delegating to GetMember and SetMember. Unlike the AC/DC model,
 * every option here appears once, with no power-source split.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoGlobalPowerOptionsLegacyXP : gpoPreference
{
    public gpoGlobalPowerOptionsLegacyXP()
    {
        this.SetObjectType("microsoft.ad.gpoGlobalPowerOptionsLegacyXP");
    }

    /// <summary>
    /// These two switches use preferenceSwitchValue rather than preferenceSwitchYesNo, so values
    /// cannot be copied between them and the yes/no switches without conversion.
    /// </summary>
    public preferenceSwitchValue? promptPasswordWhenComputerResumes { get => GetMember<preferenceSwitchValue?>(); set => SetMember(value); }
    public preferenceSwitchValue? hibernation { get => GetMember<preferenceSwitchValue?>(); set => SetMember(value); }
    public preferencePowerAction? lidCloseAction { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
    public preferencePowerAction? powerButtonAction { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
    public preferencePowerAction? sleepButtonAction { get => GetMember<preferencePowerAction?>(); set => SetMember(value); }
}
