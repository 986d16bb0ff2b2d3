/*
 * Represents a local user account change: new and display names, description, password and disable
 * switches, and an expiry date, all held through GetMember and SetMember under the schema type set
 * in the constructor.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoLocalUserSetting : gpoPreference
{
    public gpoLocalUserSetting()
    {
        this.SetObjectType("microsoft.ad.gpoLocalUserSetting");
    }

    public string? newName { get => GetMember<string>(); set => SetMember(value); }
    public string? fullName { get => GetMember<string>(); set => SetMember(value); }
    public string? description { get => GetMember<string>(); set => SetMember(value); }
    public preferenceSwitchYesNo? changeAtNextLogon { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? noChangePassword { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? passwordNeverExpires { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? accountIsDisabled { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    /// <summary>
    /// Nullable DateTime passed through as is; no time-zone conversion or validation happens here,
    /// and leaving it null is distinct from supplying a date.
    /// </summary>
    public DateTime? accountExpiration { get => GetMember<DateTime?>(); set => SetMember(value); }
}
