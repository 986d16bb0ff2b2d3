/*
 * Phase-one cryptographic set. It extends the shared cryptographic base with Diffie-Hellman, key
 * lifetime and suite fields. Its constructor calls SetObjectType, so a new instance is tagged
 * before any member is assigned.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpoconnectionsecurityphase1cryptographicset?view=graph-rest-beta">gpoConnectionSecurityPhase1CryptographicSet resource type</seealso>
public class gpoConnectionSecurityPhase1CryptographicSet : gpoConnectionSecurityCryptographicSet
{
    public gpoConnectionSecurityPhase1CryptographicSet()
    {
        this.SetObjectType("microsoft.ad.gpoConnectionSecurityPhase1CryptographicSet");
    }

    public bool? doNotSkipDH
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }

    /// <summary>
    /// The lifetimes in minutes and in sessions are strings, so this class enforces no numeric
    /// range on them.
    /// </summary>
    public string keyLifetimeInMinutes
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string keyLifetimeInSessions
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// The suites are one string, not ConnectionSecurityPhase1CryptographicSuite objects, and
    /// nothing here parses it into them.
    /// </summary>
    public string phase1CryptoSuites
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
