/*
 * Models one connection-security rule as a policy setting with endpoints, ports, interfaces,
 * profiles, authentication, data protection and tunnel fields. Unlike its gpoPolicySetting base, a
 * rule is keyed by id: the key override joins path with id instead of name, and id carries
 * LookupKey. Lists such as interfaces, interface types, profiles, endpoints and ports are arrays.
 * The protocol and the authentication choices are single strings.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpoconnectionsecurityrule?view=graph-rest-beta">gpoConnectionSecurityRule resource type</seealso>
public class gpoConnectionSecurityRule : gpoPolicySetting
{
    public gpoConnectionSecurityRule()
    {
        this.SetObjectType("microsoft.ad.gpoConnectionSecurityRule");
    }

    public string version
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public connectionSecurityRuleAction? action
    {
        get => GetMember<connectionSecurityRuleAction?>();
        set => SetMember(value);
    }

    public string authenticationMode
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string[] interfaces
    {
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    public interfaceType[] interfaceTypes
    {
        get => GetMember<interfaceType[]>();
        set => SetMember(value);
    }

    public firewallProfile[] profiles
    {
        get => GetMember<firewallProfile[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Endpoints and their ports are string arrays, so this class neither parses nor checks
    /// addresses and port ranges.
    /// </summary>
    public string[] endpoint1
    {
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    public string[] endpoint2
    {
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    public string protocol
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string[] endpoint1Port
    {
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    public string[] endpoint2Port
    {
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// The first and second authentication are free strings and are not tied to any
    /// gpoConnectionSecurityAuthenticationSet instance here.
    /// </summary>
    public string firstAuthentication
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string secondAuthentication
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string dataProtection
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// The two tunnel endpoints are independent strings, and neither one takes part in the key.
    /// </summary>
    public string tunnelEndPoint2
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string tunnelEndPoint1
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string description
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public bool? active
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }

    public string embedCtxt
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string[] platform
    {
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// id is marked LookupKey and also feeds the key override below, so changing id changes the
    /// rule's key.
    /// </summary>
    [LookupKey]
    public string id
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    
    /// <summary>
    /// This replaces the base path:name key. For example, path "P" and id "R1" give "P:R1". A null
    /// id interpolates as empty, so that case gives "P:". The name member plays no part in a rule's
    /// key.
    /// </summary>
    public override string key => $"{path}:{id}";

    /// <summary>
    /// Registry settings attached to this rule, held as a gpoRegistrySetting array.
    /// </summary>
    public gpoRegistrySetting[] registrySettings
    {
        get => GetMember<gpoRegistrySetting[]>();
        set => SetMember(value);
    }
}
