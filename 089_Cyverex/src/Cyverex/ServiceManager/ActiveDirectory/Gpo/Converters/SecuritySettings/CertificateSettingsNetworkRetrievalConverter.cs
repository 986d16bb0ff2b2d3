/*
 * Converts certificate path-validation network-retrieval settings into a model plus registry
 * values under the chain-engine config key. The Options value is always emitted. The three timing
 * values are each emitted only when present. The registry keeps the input's raw numbers, while the
 * model reports the two retrieval times in seconds.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class CertificateSettingsNetworkRetrievalConverter : GpoSettingConverterBase
{
    internal const string KeyPath = @"Software\Policies\Microsoft\SystemCertificates\ChainEngine\Config";
    internal const string Options = "Options";
    internal const string ChainUrlRetrievalTimeoutMilliseconds = "ChainUrlRetrievalTimeoutMilliseconds";
    internal const string ChainRevAccumulativeUrlRetrievalTimeoutMilliseconds = "ChainRevAccumulativeUrlRetrievalTimeoutMilliseconds";
    internal const string CrossCertDownloadIntervalHours = "CrossCertDownloadIntervalHours";
    internal const string Flags = "Flags";

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        #region Get the input

        var allowUserCertRetrieval = Get<bool>(input, "AllowUserCertRetrieval", false);
        var defaultURLRetrievalTime = GetRegUInt32Setting(input, "DefaultURLRetrievalTime");
        var defaultPathValidationRetrievalTime = GetRegUInt32Setting(input, "DefaultPathValidationRetrievalTime");
        var crossCertDownloadTime = GetRegUInt32Setting(input, "CrossCertDownloadTime");

        #endregion

        #region Convert

        // Options is always written: 0 when user certificate retrieval is allowed, 2 when it is
        // not.
        var registrySettings = new List<gpoRegistrySetting>
        {
            MakeRegistrySetting(KeyPath,
                Options,
                allowUserCertRetrieval ? 0u : 2u,
                regType.Number,
                context.GPOScope)
        };

        // Each timing value below is added only if the input supplied it, so an absent setting
        // writes no registry value at all.
        if (defaultURLRetrievalTime.HasValue)
        {
            registrySettings.Add(
                MakeRegistrySetting(KeyPath,
                ChainUrlRetrievalTimeoutMilliseconds,
                (uint)defaultURLRetrievalTime.Value,
                regType.Number,
                context.GPOScope));
        }

        if (defaultPathValidationRetrievalTime.HasValue)
        {
            registrySettings.Add(
                MakeRegistrySetting(KeyPath,
                ChainRevAccumulativeUrlRetrievalTimeoutMilliseconds,
                (uint)defaultPathValidationRetrievalTime.Value,
                regType.Number,
                context.GPOScope));
        }

        // The cross-certificate download interval goes under the name
        // CrossCertDownloadIntervalHours with no unit conversion.
        if (crossCertDownloadTime.HasValue)
        {
            registrySettings.Add(
                MakeRegistrySetting(KeyPath,
                CrossCertDownloadIntervalHours,
                (uint)crossCertDownloadTime.Value,
                regType.Number,
                context.GPOScope));
        }

        #endregion

        // Only the model divides by 1000, so 15000 in the registry shows as 15 here. A null time
        // stays null, because nullable arithmetic yields null. The cross-certificate interval is
        // passed on unchanged.
        gpoCertificateSettingsNetworkRetrieval policy = new()
        {
            allowUserCertRetrieval = ConvertToPolicyState(allowUserCertRetrieval),
            defaultURLRetrievalTime = defaultURLRetrievalTime / 1000,//ms to seconds
            defaultPathValidationRetrievalTime = defaultPathValidationRetrievalTime / 1000,//ms to seconds
            cossCertDownloadTime = crossCertDownloadTime,
            registrySettings = registrySettings.ToArray(),
            name = ResPath.Properties,
            path = string.Join("/", context.Path, ResPath.CertificatePathValidationSettingsNetworkRetrieval)
        };

        return policy;
    }
}
