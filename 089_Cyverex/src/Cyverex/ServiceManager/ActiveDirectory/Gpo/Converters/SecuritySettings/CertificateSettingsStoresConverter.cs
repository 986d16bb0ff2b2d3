/*
 * Builds the certificate path validation store settings from a policy input. It reads a flags
 * number and a peer-usage list, and writes each one that is present as a registry value under the
 * ProtectedRoots key in the context's scope. It then decodes single bits of the flags into policy
 * states, treating missing flags as zero.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Linq;
using Format = Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.Core.gpoString;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

/// <summary>
/// Represents a converter for certificate settings in Group Policy Objects (GPO).
/// </summary>
internal class CertificateSettingsStoresConverter : GpoSettingConverterBase
{
    internal const string KeyPath = @"Software\Policies\Microsoft\SystemCertificates\Root\ProtectedRoots";
    internal const string PeerUsages = "PeerUsages";
    internal const string Flags = "Flags";

    /// <summary>
    /// Converts the policy setting input to a gpoPolicySetting object.
    /// </summary>
    /// <param name="input">The policy setting input.</param>
    /// <param name="context">The GPO setting context.</param>
    /// <returns>The converted gpoPolicySetting object.</returns>
    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        // The result is nullable; a missing value adds no Flags registry entry and counts as zero
        // in the bit tests below.
        var flags = GetRegUInt32Setting(input, "PolicyValue")!;
        var peerUsages = Get<string[]>(input, PeerUsages, null);
        var registrySettings = new List<gpoRegistrySetting>();

        // A null or empty list adds no PeerUsages registry entry, but the list is still copied
        // onto the result.
        if(peerUsages != null && peerUsages.Any())
        {
            registrySettings.Add(MakeRegistrySetting(KeyPath, PeerUsages, peerUsages, regType.MultiString, context.GPOScope));
        }

        if (flags.HasValue)
        {
            registrySettings.Add(MakeRegistrySetting(KeyPath, Flags, (uint)flags.Value, regType.Number, context.GPOScope));
        }

        // Both tests pass true when their bit is clear, so with no flags (0) each yields true.
        bool disallowNewRoot = (flags.GetValueOrDefault() & 0x00000001) == 0;
        bool disallowPeerTrust = (flags.GetValueOrDefault() & 0x00010000) == 0;
        // Only bit 0x8 is kept, so the cast value is 0 or 8.
        var cas = (rootCAsCanTrust)(flags.GetValueOrDefault() & 0x00000008);
        // With flags 0x10 this is true, and with no flags it is false.
        bool trustThirdPartyCAs = (flags.GetValueOrDefault() & 0x00000010) > 0;

        gpoCertificateSettingsStores rst = new gpoCertificateSettingsStores()
        {
            peerUsages = peerUsages,
            allowNewCAs = ConvertToPolicyState(disallowNewRoot),
            allowPeerCertsTrust = ConvertToPolicyState(disallowPeerTrust),
            trustThirdPartyCAs = ConvertToPolicyState(trustThirdPartyCAs),
            rootCAsCanTrust = cas,
            registrySettings = registrySettings.ToArray(),
            name = ResPath.Properties,
            path = string.Join(Format.SlashDelimiter, context.Path, ResPath.CertificatePathValidationSettingsStores)
        };

        return rst;
    }
}
