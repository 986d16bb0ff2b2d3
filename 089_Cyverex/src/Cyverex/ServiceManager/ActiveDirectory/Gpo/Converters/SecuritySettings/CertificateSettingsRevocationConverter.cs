/*
 * Converts certificate revocation settings into a model and two chain-engine registry values: the
 * OCSP-to-CRL switch count and the CRL validity extension period. "AllowLongerResponseLifetime"
 * appears only as a policy state in the model and produces no registry value.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class CertificateSettingsRevocationConverter : GpoSettingConverterBase
{
    internal const string KeyPath = @"Software\Policies\Microsoft\SystemCertificates\ChainEngine\Config";
    internal const string CryptnetCachedOcspSwitchToCrlCount = "CryptnetCachedOcspSwitchToCrlCount";
    internal const string CRLValidityExtensionPeriod = "CRLValidityExtensionPeriod";

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        #region Get the input

        var preferCRLsOverOCSP = Get<bool>(input, "PreferCRLsOverOCSP", false);
        var allowLongerResponseLifetime = Get<bool>(input, "AllowLongerResponseLifetime", false);
        var validityPeriodExtension = GetRegUInt32Setting(input, "ValidityPeriodExtension");

        #endregion

        #region Convert

        // Both values are always written. Preferring CRLs over OCSP writes 0, otherwise 1.
        // "ValidityPeriodExtension" must be present, since calling `.Value` on a null nullable
        // throws `InvalidOperationException`.
        var registrySettings = new gpoRegistrySetting[]
        {
            MakeRegistrySetting(KeyPath,
            CryptnetCachedOcspSwitchToCrlCount,
            preferCRLsOverOCSP ? 0u : 1u,
            regType.Number,
            context.GPOScope),
            MakeRegistrySetting(KeyPath,
            CRLValidityExtensionPeriod,
            (uint)validityPeriodExtension!.Value,
            regType.Number,
            context.GPOScope)
        };

        // The model reads "ValidityPeriodExtension" from the input a second time instead of
        // reusing the local variable.
        gpoCertificateSettingsRevocation policy = new()
        {
            preferCRLsOverOCSP = ConvertToPolicyState(preferCRLsOverOCSP),
            allowLongerResponseLifetime = ConvertToPolicyState(allowLongerResponseLifetime),
            validityPeriodExtension = GetRegUInt32Setting(input, "ValidityPeriodExtension"),
            registrySettings = registrySettings,
            path = string.Join("/", context.Path, ResPath.CertificatePathValidationSettingsNetworkRevocation)
        };

        #endregion

        return policy;
    }
}
