/*
 * Models one NRPT rule as a policy setting with DNSSEC and DirectAccess options, DNS servers, a
 * certification authority and an encoding. Yes/no choices use nullable nrptYesNo, while the
 * encryption, proxy and server options are strings. version is an int? here, not a string as in
 * the connection-security models.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gponrptrulesetting?view=graph-rest-beta">gpoNrptRuleSetting resource type</seealso>
public class gpoNrptRuleSetting : gpoPolicySetting
{
    public gpoNrptRuleSetting()
    {
        this.SetObjectType("microsoft.ad.gpoNrptRuleSetting");
    }

    public string configuration
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// The double underscore separates the DNSSEC or DirectAccess group from the option name, and
    /// these names are used as they stand.
    /// </summary>
    public nrptYesNo? DNSSEC__Validation
    {
        get => GetMember<nrptYesNo?>();
        set => SetMember(value);
    }

    public nrptYesNo? DNSSEC__IPsec
    {
        get => GetMember<nrptYesNo?>();
        set => SetMember(value);
    }

    public string DNSSEC__IPsecEncryption
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public nrptYesNo? DirectAccess__IPsec
    {
        get => GetMember<nrptYesNo?>();
        set => SetMember(value);
    }

    public string DirectAccess__IPsecEncryption
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string DirectAccess__ProxySettings
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string DirectAccess__WebProxy
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// The DNS servers are one string, not an array, so several servers share a single value here.
    /// </summary>
    public string DirectAccess__DNSservers
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Null means no version was supplied. There is no default number.
    /// </summary>
    public int? version
    {
        get => GetMember<int?>();
        set => SetMember(value);
    }

    public string certificationAuthority
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string genericDnsServers
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string encoding
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
