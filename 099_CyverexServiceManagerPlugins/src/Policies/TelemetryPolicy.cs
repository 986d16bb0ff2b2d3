/*
 * Storage policy that handles two actions on telemetrySettings: one sends a telemetry report
 * through the reporter service, the other asks the plugin monitor to check for updates. Requests
 * for other entity types pass through untouched.
 */
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Policy.Contracts;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Plugins.Contracts;

namespace Cyverex.ServiceManager.Plugins.Policies;

internal sealed class TelemetryPolicy : Policy.Contracts.Policy
{
    private readonly IEdmEntityType telemetrySettingsType;
    private readonly IWellknownPlugins plugins;
    private readonly ITelemetryReporterService _telemetryReporter;

    public TelemetryPolicy(
        ILog logger,
        ISchema schema,
        IWellknownPlugins plugins,
        ITelemetryReporterService telemetryReporter) : base(logger, PolicyType.Storage, BuiltinPolicyId.Telemetry)
    {
        telemetrySettingsType = schema.GetEntityType("cyverex.graph.telemetrySettings");
        this.plugins = plugins;
        _telemetryReporter = telemetryReporter;
    }

    public override async Task PreExecuteAsync(ActionRequest request)
    {
        if (request.EntityType != telemetrySettingsType)
        {
            return;
        }

        // Action names are compared case-insensitively. Only updateTelemetryService sets this
        // policy as the request's handler.
        if (request.Action.Equals("reportTelemetry", StringComparison.OrdinalIgnoreCase))
        {
            await _telemetryReporter.ReportAsync();            
        }
        else if (request.Action.Equals("updateTelemetryService", StringComparison.OrdinalIgnoreCase))
        {
            var monitor = plugins.Monitor;
            // With no monitor available, no check runs, but the request is still marked handled.
            if (monitor != null)
            {
                await monitor.CheckUpdateAsync();
            }

            request.SetHandlerId(Id);
        }
    }
}
