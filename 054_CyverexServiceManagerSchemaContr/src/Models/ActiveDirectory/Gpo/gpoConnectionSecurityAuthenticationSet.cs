/*
 * Models a connection-security authentication set as a gpoPolicySetting, so it inherits path, name
 * and the path:name key. The constructor calls SetObjectType before any property is assigned.
 * Every property reads and writes through the inherited GetMember and SetMember rather than a
 * backing field.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpoconnectionsecurityauthenticationset?view=graph-rest-beta">gpoConnectionSecurityAuthenticationSet resource type</seealso>
public class gpoConnectionSecurityAuthenticationSet : gpoPolicySetting
{
    public gpoConnectionSecurityAuthenticationSet()
    {
        this.SetObjectType("microsoft.ad.gpoConnectionSecurityAuthenticationSet");
    }

    public string guid
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string version
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string embedCtxt
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// The suites are held as one string, not as typed gpoConnectionSecurityAuthenticationSuite
    /// objects, and this class does no parsing of that string.
    /// </summary>
    public string authenticationSuites
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
