/*
 * Builds the QoS advanced settings node of a GPO report from two objects read off the context's
 * GPO extension: the TCP auto-tuning setting and the application DSCP marking setting. Each value
 * becomes display text by looking up a resource key in the assembly of the input object's type. A
 * missing setting object yields null for that field.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <summary>
/// The QoS advanced settings converter.
/// </summary>
internal class EQoSAdvancedSettingsConverter : GpoSettingConverterBase
{
    /// <summary>
    /// Prefix of every resource key that GetResStringValue builds.
    /// </summary>
    private const string ResourceNs = $"Settings.Windows.EQoS.AdvancedSettings";

    /// <inheritdoc/>
    public override gpoPolicySetting ConvertPolicySetting(
        object input,
        IGpoSettingContext context)
    {
        var tcpInput = Get<object>(context.GPOExtension,
            "QoSTCPAutoTuningSetting");
        var appDscpInput = Get<object>(context.GPOExtension,
            "QoSAppDscpMarkingSetting");

        var result = new gpoQoSAdvancedSettings()
        {
            inboundTCPThroughputLevel = GetResStringValue(tcpInput, "TcpAutoTuningLevel"),
            applicationsDSCPMarkingRequest = GetResStringValue(appDscpInput, 
                "AppDscpMarkingConfiguration", "AppDscpMarkingConfig"),
            name = "Advanced Settings",
            path = string.Join("/", context.Path,
                ResPath.EQoS),
        };

        return result;
    }

    /// <summary>
    /// The key has the form ResourceNs.{resName ?? name}.{value}; for example, a TcpAutoTuningLevel
    /// of "Highly Restricted" looks up
    /// Settings.Windows.EQoS.AdvancedSettings.TcpAutoTuningLevel.HighlyRestricted.
    /// </summary>
    internal string GetResStringValue(object input, string name,
        string resName = null)
    {
        if(input == null)
        {
            return null;
        }

        var resutil = new ReflectionUtils(
            input.GetType().Assembly);

        var strVal = Get<string>(input, name);

        if (strVal != null)
        {
            // Spaces are removed so the value forms a single key segment, and a null value falls
            // through to the NotConfigured key.
            strVal = strVal.Replace(" ", "");

            return resutil.GetResourceString(
                $"{ResourceNs}.{resName ?? name}.{strVal}");
        }

        return resutil.GetResourceString(
            $"{ResourceNs}.NotConfigured");
    }
}
