/*
 * Models a legacy power scheme: a default flag plus four AC/DC pairs of nullable integer timeouts,
 * each stored through GetMember and SetMember under the type name set in the constructor.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoPowerSchemeLegacyXP : gpoPreference
{
    public gpoPowerSchemeLegacyXP()
    {
        this.SetObjectType("microsoft.ad.gpoPowerSchemeLegacyXP");
    }

    /// <summary>
    /// Escaped with @ because default is a reserved word; only the C# identifier changes.
    /// </summary>
    public preferenceSwitchYesNo? @default { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    /// <summary>
    /// Each timeout pair is two independent ints with no range check, so AC and DC values may
    /// differ or one may stay null.
    /// </summary>
    public int? turnOffMonitorAC { get => GetMember<int?>(); set => SetMember(value); }
    public int? turnOffMonitorDC { get => GetMember<int?>(); set => SetMember(value); }
    public int? turnOffHardDisksAC { get => GetMember<int?>(); set => SetMember(value); }
    public int? turnOffHardDisksDC { get => GetMember<int?>(); set => SetMember(value); }
    public int? standbyAC { get => GetMember<int?>(); set => SetMember(value); }
    public int? standbyDC { get => GetMember<int?>(); set => SetMember(value); }
    public int? hibernateAC { get => GetMember<int?>(); set => SetMember(value); }
    public int? hibernateDC { get => GetMember<int?>(); set => SetMember(value); }
}
