/*
 * Copies the NAP client title text, description and image name from the input, unchanged, into a
 * user interface settings node placed under the NAP client policies path.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <summary>
/// NAP UI settings converter.
/// </summary>
internal class NapUIConverter : GpoSettingConverterBase
{
    /// <inheritdoc/>
    public override gpoPolicySetting ConvertPolicySetting(
        object input,
        IGpoSettingContext context)
    {
        // The description comes from the TitleDescription member.
        return new gpoNapUISettings()
        {
            name = "User Interface Settings",
            path = string.Join("/", context.Path, ResPath.NapClientPolicies),
            title = Get<string>(input, "TitleText"),
            description = Get<string>(input, "TitleDescription"),
            image = Get<string>(input, "ImageName"),
        };
    }
}
