/*
 * Converts one NRPT rule into a rule settings node whose name is its list of namespaces.
 * Enum-coded fields are translated to display text through the base class. Yes/no flags, proxy and
 * server strings, the certification authority and the version are copied as read.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <summary>
/// The NRPT rule settings converter.
/// </summary>
internal class NrptRuleSettingConverter : NrptSettingConverterBase
{
    /// <inheritdoc/>
    public override string ResourceNs
        => "Settings.Windows.Nrpt.Rule";

    /// <inheritdoc/>
    public override gpoPolicySetting ConvertPolicySetting(
        object input,
        IGpoSettingContext context)
    {
        // A null name list becomes empty. For example, ["a.test", "b.test"] joins to "a.test,
        // b.test", and an empty result or a lone "." is shown as Any.
        var domainName = string.Join(", ", Get<string[]>(input, "Name") ?? Array.Empty<string>());

        var result = new gpoNrptRuleSetting()
        {
            name = string.IsNullOrEmpty(domainName) || domainName == "." ?
                "Any" : domainName,
            path = string.Join("/", context.Path, ResPath.Nrpt)
        };

        result.configuration = GetResStringValue<
            nrptConfig>(input, "Config");
        result.DNSSEC__Validation = Get<nrptYesNo?>(
            input, "DnsDnssec");
        result.DNSSEC__IPsec = Get<nrptYesNo?>(
            input, "DnsIpsec");
        result.DNSSEC__IPsecEncryption = GetResStringValue<
            nrptDnsEncryption>(input, "DnsEncryption");
        result.DirectAccess__IPsec = Get<nrptYesNo?>(
            input, "DirectIpsec");
        result.DirectAccess__IPsecEncryption = GetResStringValue<
            nrptDnsEncryption>(input, "DirectEncryption");

        result.DirectAccess__ProxySettings = GetResStringValue<
            ntptDirectProxyType>(input, "DirectProxyType");
        // The direct-access proxy and DNS server reads pass "Empty" as Get's third argument, while
        // the CA and generic DNS server reads below pass "Not Configured".
        result.DirectAccess__WebProxy = Get<string>(
            input, "DirectProxyName", "Empty");
        result.DirectAccess__DNSservers = Get<string>(
            input, "DirectDnsServers", "Empty");

        result.certificationAuthority = Get<string>(
            input, "Ca", "Not Configured");
        result.genericDnsServers = Get<string>(
            input, "GenericDnsServers", "Not Configured");

        // Encoding keys use IdnEncoding as their segment instead of the Encoding member name.
        result.encoding = GetResStringValue<nrptEncoding>(input,
            "Encoding", "IdnEncoding");
        result.version = Get<int?>(input, "Version");

        return result;
    }
}
