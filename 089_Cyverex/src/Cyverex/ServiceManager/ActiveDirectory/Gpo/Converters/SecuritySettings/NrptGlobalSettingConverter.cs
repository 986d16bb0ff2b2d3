/*
 * Builds the NRPT global settings node. It turns the numeric network location dependency, query
 * failure and query resolution values into display text through the base class's resource lookup.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <summary>
/// The NRPT global settings converter.
/// </summary>
internal class NrptGlobalSettingConverter : NrptSettingConverterBase
{
    /// <inheritdoc/>
    public override string ResourceNs
        => "Settings.Windows.Nrpt.Global";

    /// <inheritdoc/>
    public override gpoPolicySetting ConvertPolicySetting(
        object input,
        IGpoSettingContext context)
    {
        var result = new gpoNrptGlobalSetting()
        {
            name = "Global Settings",
            path = string.Join("/", context.Path, ResPath.Nrpt)
        };

        // Keys are looked up under the Global namespace; for example,
        // Settings.Windows.Nrpt.Global.Nla.<name> for the network location dependency.
        result.networkLocationDependency = GetResStringValue<
            networkLocationDependency>(input, "Nla");
        result.queryFailure = GetResStringValue<
            nrptFallback>(input, "Fallback");
        result.queryResolution = GetResStringValue<
            nrptQuery>(input, "Query");

        return result;
    }
}
