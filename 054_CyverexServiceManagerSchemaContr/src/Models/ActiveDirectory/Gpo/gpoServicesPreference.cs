/*
 * Models a service preference: the action and startup type, the logon account, three successive
 * failure actions, a program to run with arguments, and delay values. The constructor sets the
 * schema type name, and each member is read and written through GetMember and SetMember.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoServicesPreference : gpoPreference
{
    public gpoServicesPreference()
    {
        this.SetObjectType("microsoft.ad.gpoServicesPreference");
    }

    /// <summary>
    /// serviceAction and startupType are separate enums and can be set independently of each other.
    /// </summary>
    public preferenceServiceAction? serviceAction { get => GetMember<preferenceServiceAction?>(); set => SetMember(value); }
    public preferenceStartupType? startupType { get => GetMember<preferenceStartupType?>(); set => SetMember(value); }
    public int? timeout { get => GetMember<int?>(); set => SetMember(value); }
    public string? accountName { get => GetMember<string>(); set => SetMember(value); }
    public preferenceSwitchYesNo? interactWithDesktop { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    /// <summary>
    /// The first, second and third failure actions are separate members, so each can hold a
    /// different preferenceFailureAction.
    /// </summary>
    public preferenceFailureAction? firstFailure { get => GetMember<preferenceFailureAction?>(); set => SetMember(value); }
    public preferenceFailureAction? secondFailure { get => GetMember<preferenceFailureAction?>(); set => SetMember(value); }
    public preferenceFailureAction? thirdFailure { get => GetMember<preferenceFailureAction?>(); set => SetMember(value); }
    public string? runProgram { get => GetMember<string>(); set => SetMember(value); }
    public string? args { get => GetMember<string>(); set => SetMember(value); }
    public preferenceSwitchYesNo? appendFailCountToEndOfCommandLine { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    /// <summary>
    /// These three delays and timeout above are nullable ints with no unit or range enforced by
    /// this class.
    /// </summary>
    public int? resetFailCountDelay { get => GetMember<int?>(); set => SetMember(value); }
    public int? restartServiceDelay { get => GetMember<int?>(); set => SetMember(value); }
    public int? restartComputerDelay { get => GetMember<int?>(); set => SetMember(value); }
}
