/*
 * Fixed string keys used to name known plugins and custom plugin data entries.
 */
namespace Cyverex.ServiceManager.Plugins;

internal static class PluginNames
{
    internal const string TelemetryPlugin = "telemetry";
    internal const string RiskAssessmentPlugin = "riskAssessment";
    internal const string ProductPlugin = "product";
}

internal static class PluginDataNames
{
    internal const string PluginCustomDataWhatsNew = "whatsNew";
}
