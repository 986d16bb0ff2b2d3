/*
 * Forwards telemetry events to a plugin that Init supplies. Until Init runs, each event is logged
 * as a warning and dropped, and ReportAsync does nothing. Any exception from the plugin call in
 * ReportEventAsync is logged as an error instead of being thrown.
 */
using Cyverex.Plugins.Loader;
using Cyverex.ServiceManager.Plugins.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Plugins {
    public class TelemetryReporterService : ITelemetryReporterService {
        private readonly ILog _logger;
        private IConfiguredPlugin? _telemetryPlugin;

        public TelemetryReporterService(ILog logger) {
            _logger = logger;
        }

        public void Init(IConfiguredPlugin telemetryPlugin) {
            _telemetryPlugin = telemetryPlugin;
        }

        public async Task ReportEventAsync(string operation, Dictionary<string, string> prms) {
            try {
                // The field is copied to a local once, so the null check and the call use the same
                // plugin even if Init runs in between.
                var telemetryPlugin = _telemetryPlugin;

                if (telemetryPlugin == null) {
                    _logger.Warn($"Telemetry: failed to report event {operation} since plugin is not initialized yet");
                    return;
                }

                // The plugin method is invoked by its name, "ReportEvent", with the operation and
                // its parameters.
                await telemetryPlugin.InvokeMethodAsync("ReportEvent", operation, prms);
            }
            catch (Exception ex) {
                _logger.Error($"Failed reporting telemetry event {operation}", ex);
            }
        }

        public async Task ReportAsync() {
            var telemetryPlugin = _telemetryPlugin;

            if (telemetryPlugin != null) {
                // This restarts the plugin and sends no event. Unlike ReportEventAsync, it lets
                // exceptions reach the caller.
                await telemetryPlugin.RestartPlugin();
            }
        }
    }
}
