/*
 * Holds three request policy values as strings: the asymmetric key algorithm, the hash algorithm
 * and the cryptographic service provider. No algorithm or provider name is checked or parsed here;
 * values go straight to SetMember.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gponapnhrarequestpolicysettings?view=graph-rest-beta">gpoNapNHraRequestPolicySettings resource type</seealso>
public class gpoNapNHraRequestPolicySettings : gpoPolicySetting
{
    public gpoNapNHraRequestPolicySettings()
    {
        this.SetObjectType("microsoft.ad.gpoNapNHraRequestPolicySettings");
    }

    public string asymmetricKeyAlgorithm
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// This hashAlgorithm is a string property. It is distinct from the hashAlgorithm enum type
    /// used by ConnectionSecurityPhase1CryptographicSuite.
    /// </summary>
    public string hashAlgorithm
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string cryptographicServiceProvider
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
