/*
 * Turns a GPO IPsec policy setting into a gpoIPSecPolicy, with its directory object attached as a
 * soft link. ConvertPolicySetting reads the policy's distinguished name, name and description from
 * the input and waits on GetPolicy. GetPolicy loads the domain by id and looks up that name in it,
 * asking for three attributes. It then builds a link that points under the domain's
 * directoryObjects path.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class IPSecSettingsConverter : GpoSettingConverterBase
{
    private readonly ILookupService _lookupService;
    private readonly IAdDomainManager _domainManager;

    public IPSecSettingsConverter(ILookupService lookupService, IAdDomainManager domainManager)
    {
        _lookupService = lookupService;
        _domainManager = domainManager;
    }

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        var policyDn = Get<string>(input, "Path");

        // The override is synchronous, so the async domain load and directory lookup are run to
        // completion here before the result object is built.
        var item = AsyncHelper.Run(() => GetPolicy(policyDn, context.DomainId));

        return new gpoIPSecPolicy
        {
            name = Get<string>(input, "PolicyName"),
            policy = item,
            description = Get<string>(input, "Description"),
            path = string.Join("/", new[] { context.Path, ResPath.IPSecPolicies })
        };
    }

    /// <summary>
    /// The returned link's id and its object path both come from the looked-up objectGuid, so the
    /// path segment and the id always match.
    /// </summary>
    public async Task<softLink> GetPolicy(string policyDn, string domainId)
    {
        var domain = await _domainManager.GetByIdAsync(domainId);

        var ipsec = await _lookupService.LookupDnAsync(policyDn, domain, new[]
        {
            "objectGuid", "ipsecName", "name"
        });

        var id = ipsec.Attributes.GetGuidValue("objectGuid");
        var ipsecName = ipsec.Attributes.GetStringValue("ipsecName");
        var filterName = ipsec.Attributes.GetStringValue("name");
        // The ipsecName attribute wins, and the plain name attribute is used only when ipsecName
        // comes back null.
        var name = ipsecName ?? filterName;

        return new softLink
        {
            id = id.ToString(),
            objectName = name,
            objectPath = GraphPath.Build(new[]
            {
                domain.ObjectPath, "directoryObjects", id.ToString(), "microsoft.ad.ipsecPolicy"
            }),
            linkType = "microsoft.ad.directoryObject"
        };
    }
}
