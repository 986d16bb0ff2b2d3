/*
 * Represents certificate store options: three policyState switches, a rootCAsCanTrust choice, peer
 * usage strings and registry settings. Each property reads and writes a member keyed by its own
 * name. The constructor stamps microsoft.ad.gpoCertificateSettingsStores after base construction.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoCertificateSettingsStores : gpoPolicySetting
{
    public gpoCertificateSettingsStores() : base()
    {
        this.SetObjectType("microsoft.ad.gpoCertificateSettingsStores");
    }

    public policyState allowNewCAs
    {
        get { return GetMember<policyState>("allowNewCAs"); }
        set { SetMember(value, "allowNewCAs"); }
    }

    public policyState allowPeerCertsTrust
    {
        get { return GetMember<policyState>("allowPeerCertsTrust"); }
        set { SetMember(value, "allowPeerCertsTrust"); }
    }

    public policyState trustThirdPartyCAs
    {
        get { return GetMember<policyState>("trustThirdPartyCAs"); }
        set { SetMember(value, "trustThirdPartyCAs"); }
    }

    /// <summary>
    /// The property and its type share the name rootCAsCanTrust, and within GetMember&lt;...&gt;
    /// the generic argument resolves to the type.
    /// </summary>
    public rootCAsCanTrust rootCAsCanTrust
    {
        get { return GetMember<rootCAsCanTrust>("rootCAsCanTrust"); }
        set { SetMember(value, "rootCAsCanTrust"); }
    }

    /// <summary>
    /// Peer usages are plain strings, and no identifier format is checked here.
    /// </summary>
    public string[] peerUsages
    {
        get { return GetMember<string[]>("peerUsages"); }
        set { SetMember(value, "peerUsages"); }
    }

    public gpoRegistrySetting[] registrySettings
    {
        get { return GetMember<gpoRegistrySetting[]>("registrySettings"); }
        set { SetMember(value, "registrySettings"); }
    }
}
