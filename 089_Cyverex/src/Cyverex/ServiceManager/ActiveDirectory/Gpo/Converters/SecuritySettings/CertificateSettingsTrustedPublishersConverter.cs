/*
 * Packs the trusted-publisher options into one AuthenticodeFlags number under the
 * TrustedPublisher\Safer key. It returns that registry setting together with a
 * gpoCertificateSettingsTrustedPublishers model that mirrors the same three inputs.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Linq;
using Format = Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.Core.gpoString;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class CertificateSettingsTrustedPublishersConverter : GpoSettingConverterBase
{
    internal const string KeyPath = @"Software\Policies\Microsoft\SystemCertificates\TrustedPublisher\Safer";
    internal const string AuthenticodeFlags = "AuthenticodeFlags";

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        // Missing inputs fall back to 0 and false, so an empty input still produces an
        // AuthenticodeFlags value of 0.
        int trustedPublishersManager = Get(input, "TrustedPublishersManager", 0);
        bool verifyCertNotRevoked = Get(input, "VerifyCertNotRevoked", false);
        bool verifyCertHasValidTimestamp = Get(input, "VerifyCertHasValidTimestamp", false);

        // The manager value is OR'ed with 256 when revocation checking is on and with 512 when
        // timestamp checking is on. Example: manager 2, revoked true, timestamp false gives 2 |
        // 256 = 258.
        uint authenticodeFlags = (uint)(trustedPublishersManager | (verifyCertNotRevoked ? 256 : 0) | (verifyCertHasValidTimestamp ? 512 : 0));

        var registrySettings = new[]
        {
           MakeRegistrySetting(KeyPath, AuthenticodeFlags, authenticodeFlags, regType.Number, context.GPOScope)
        };

        gpoCertificateSettingsTrustedPublishers rst = new gpoCertificateSettingsTrustedPublishers()
        {
            trustedPublishersManager = (Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.trustedPublishersManager)trustedPublishersManager,
            verifyCertNotRevoked = ConvertToPolicyState(verifyCertNotRevoked),
            verifyCertHasValidTimestamp = ConvertToPolicyState(verifyCertHasValidTimestamp),
            registrySettings = registrySettings.ToArray(),
            name = ResPath.Properties,
            path = string.Join(Format.SlashDelimiter, context.Path, ResPath.CertificatePathValidationSettingsTrustedPublishers)
        };

        return rst;
    }
}
