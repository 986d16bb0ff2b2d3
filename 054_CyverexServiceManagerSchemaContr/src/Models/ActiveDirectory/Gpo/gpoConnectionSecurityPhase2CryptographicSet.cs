/*
 * Phase-two counterpart of the cryptographic set. It adds a perfect-forward-secrecy choice and a
 * suite string to the shared base, and its constructor tags the object type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpoconnectionsecurityphase2cryptographicset?view=graph-rest-beta">gpoConnectionSecurityPhase2CryptographicSet resource type</seealso>
public class gpoConnectionSecurityPhase2CryptographicSet : gpoConnectionSecurityCryptographicSet
{
    public gpoConnectionSecurityPhase2CryptographicSet()
    {
        this.SetObjectType("microsoft.ad.gpoConnectionSecurityPhase2CryptographicSet");
    }

    /// <summary>
    /// This is a nullable enum, so null marks the option as absent instead of mapping to any member
    /// of perfectForwardSecrecy.
    /// </summary>
    public perfectForwardSecrecy? perfectForwardSecrecy
    {
        get => GetMember<perfectForwardSecrecy?>();
        set => SetMember(value);
    }

    /// <summary>
    /// The suites are kept as a single string rather than as
    /// ConnectionSecurityPhase2CryptographicSuite objects.
    /// </summary>
    public string phase2CryptoSuites
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
