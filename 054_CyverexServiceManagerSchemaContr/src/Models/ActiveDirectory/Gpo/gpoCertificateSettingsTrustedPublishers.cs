/*
 * Holds trusted publisher options: who manages trusted publishers, two policyState verification
 * switches and registry settings. They are stored by key under object type
 * microsoft.ad.gpoCertificateSettingsTrustedPublishers.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoCertificateSettingsTrustedPublishers : gpoPolicySetting
{
    public gpoCertificateSettingsTrustedPublishers() : base()
    {
        this.SetObjectType("microsoft.ad.gpoCertificateSettingsTrustedPublishers");
    }

    /// <summary>
    /// The type and the property share one name, and inside GetMember&lt;...&gt; C# reads that name
    /// as the type.
    /// </summary>
    public trustedPublishersManager trustedPublishersManager
    {
        get { return GetMember<trustedPublishersManager>("trustedPublishersManager"); }
        set { SetMember(value, "trustedPublishersManager"); }
    }

    public policyState verifyCertNotRevoked
    {
        get { return GetMember<policyState>("verifyCertNotRevoked"); }
        set { SetMember(value, "verifyCertNotRevoked"); }
    }

    public policyState verifyCertHasValidTimestamp
    {
        get { return GetMember<policyState>("verifyCertHasValidTimestamp"); }
        set { SetMember(value, "verifyCertHasValidTimestamp"); }
    }

    /// <summary>
    /// Holds the registry values backing these options, an array as in the sibling setting classes.
    /// </summary>
    public gpoRegistrySetting[] registrySettings
    {
        get { return GetMember<gpoRegistrySetting[]>("registrySettings"); }
        set { SetMember(value, "registrySettings"); }
    }
}
