/*
 * Converts the NAP client tracing input into a tracing settings node with an Enabled or Disabled
 * status and a tracing level.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <summary>
/// NAP client tracing file settings converter.
/// </summary>
internal class NapTracingConverter : GpoSettingConverterBase
{
    /// <inheritdoc/>
    public override gpoPolicySetting ConvertPolicySetting(
        object input,
        IGpoSettingContext context)
    {
        var tracingOn =
            Get<bool>(input, "TracingOn");

        // The level is read only when tracing is on, and the integer is cast straight to the
        // tracingLevel enum, so turning tracing off always leaves the level null.
        return new gpoNapTracingSettings()
        {
            name = "Tracing Settings",
            path = string.Join("/", context.Path, ResPath.NapClientPolicies),
            tracingStatus = tracingOn ?
                policyState.Enabled : policyState.Disabled,
            tracingLevel = !tracingOn ? null :
                (tracingLevel?)Get<int?>(input, "TracingLevel")
        };
    }
}
