using Cyverex.Plugins.Loader;
using Cyverex.ServiceManager.Plugins.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Plugins {
    /// <summary>
    /// Plugin listener which listens for telemetry plugin loading event 
    /// </summary>
    internal class TelemetryPluginListener : PluginUpdateListenerBase {
        private readonly IRequestService _requestService;

        public TelemetryPluginListener(IRequestService requestService) {
            _requestService = requestService;
        }

        /// <summary>
        /// This method is called when plugin is updated
        /// </summary>
        public override async Task OnPluginUpdatedAsync(string name, PluginUpdateKind kind, PluginDescription descr) {
            // Only the telemetry plugin counts, matched without regard to case; a removal leaves
            // the stored version as it is.
            if (kind != PluginUpdateKind.Removed && name.Equals("telemetry", StringComparison.InvariantCultureIgnoreCase)) {
                var settings = await _requestService.GetAsync<telemetrySettings>(GraphPath.TelemetrySettings);
                // Get version of the telemetry component and store it in the database
                var version = descr.Version.ToString();

                // The write happens only when the version differs, so reloading the same version
                // leaves lastUpdateTime untouched.
                if (settings.componentVersion != version) {
                    // Only the two changed fields are sent, so the other telemetry settings are
                    // left as they are.
                    var value = new GraphObject();

                    value.Set(nameof(settings.componentVersion), version);
                    value.Set(nameof(settings.lastUpdateTime), DateTime.UtcNow);

                    // Allow request without authentication
                    await _requestService.UpdateNoResponseAsync(GraphPath.TelemetrySettings, value, true);
                }
            }
        }
    }
}
