/*
 * Describes one authentication suite as a GraphObject with seven members, all stored through
 * GetMember and SetMember. Unlike the policy settings, it has no constructor that sets an object
 * type and no path, name or key members.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpoconnectionsecurityauthenticationsuite?view=graph-rest-beta">gpoConnectionSecurityAuthenticationSuite resource type</seealso>
public class gpoConnectionSecurityAuthenticationSuite : GraphObject
{
    public string skipVersion { get => GetMember<string>(); set => SetMember(value); }

    public string authenticationMethod { get => GetMember<string>(); set => SetMember(value); }

    public string CAName { get => GetMember<string>(); set => SetMember(value); }

    public string sharedKey { get => GetMember<string>(); set => SetMember(value); }

    /// <summary>
    /// The three flags are nullable, so null means no value was given, which is distinct from
    /// false.
    /// </summary>
    public bool? certAccountMapping { get => GetMember<bool?>(); set => SetMember(value); }

    public bool? excludeCAName { get => GetMember<bool?>(); set => SetMember(value); }

    public bool? healthCert { get => GetMember<bool?>(); set => SetMember(value); }
}
