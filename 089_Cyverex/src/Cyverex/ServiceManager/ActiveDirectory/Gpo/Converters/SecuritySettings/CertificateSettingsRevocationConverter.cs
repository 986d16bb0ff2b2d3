/*
 * Turns a certificate revocation policy input into a revocation policy model and the registry
 * values it implies under the chain engine config key. The three inputs are read into locals, a
 * registry list is built from them, and the model then carries the converted states together with
 * that list, scoped by the context's GPO scope.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class CertificateSettingsRevocationConverter : GpoSettingConverterBase
{
    /// <summary>
    /// Both registry values written below go under this one key.
    /// </summary>
    internal const string KeyPath = @"Software\Policies\Microsoft\SystemCertificates\ChainEngine\Config";
    internal const string CryptnetCachedOcspSwitchToCrlCount = "CryptnetCachedOcspSwitchToCrlCount";
    internal const string CRLValidityExtensionPeriod = "CRLValidityExtensionPeriod";

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        #region Get the input

        var preferCRLsOverOCSP = Get<bool>(input, "PreferCRLsOverOCSP", false);
        var allowLongerResponseLifetime = Get<bool>(input, "AllowLongerResponseLifetime", false);
        // Nullable result, and its HasValue decides whether the extension period is written to the
        // registry.
        var validityPeriodExtension = GetRegUInt32Setting(input, "ValidityPeriodExtension");

        #endregion

        #region Convert

        // OCSP-to-CRL count is always written: 0 when CRLs are preferred, otherwise 1. The
        // validity extension period is written only when its input was present.
        var registrySettings = new List<gpoRegistrySetting>
        {
            MakeRegistrySetting(KeyPath,
            CryptnetCachedOcspSwitchToCrlCount,
            preferCRLsOverOCSP ? 0u : 1u,
            regType.Number,
            context.GPOScope)
        };

        if (validityPeriodExtension.HasValue)
        {
            registrySettings.Add(MakeRegistrySetting(KeyPath,
            CRLValidityExtensionPeriod,
            (uint)validityPeriodExtension.Value,
            regType.Number,
            context.GPOScope));
        }

        // AllowLongerResponseLifetime reaches only the model, as a policy state, and produces no
        // registry value.
        gpoCertificateSettingsRevocation policy = new()
        {
            preferCRLsOverOCSP = ConvertToPolicyState(preferCRLsOverOCSP),
            allowLongerResponseLifetime = ConvertToPolicyState(allowLongerResponseLifetime),
            validityPeriodExtension = GetRegUInt32Setting(input, "ValidityPeriodExtension"),
            registrySettings = registrySettings.ToArray(),
            path = string.Join("/", context.Path, ResPath.CertificatePathValidationSettingsNetworkRevocation)
        };

        #endregion

        return policy;
    }
}
