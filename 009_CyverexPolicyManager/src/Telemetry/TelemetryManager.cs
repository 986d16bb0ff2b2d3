/*
 * Starts and stops a telemetry plugin hosted by the plugin loader and hands it a callback object
 * for service tokens and a local endpoint. Initialize stores the port and token service. Only when
 * the constructor got mustBeEnabled does it also create the plugin monitor and enable telemetry.
 * EnableDisable moves between the two states through Start and Stop under a lock shared with
 * Dispose. Start configures the plugin, registers the callbacks and launches the plugins from a
 * manifest, and Dispose stops everything under the same lock, ignoring any exception.
 */
using System;
using System.IO;
using System.Reflection;

using Cyverex.Api.OAuth.Tokens;
using Cyverex.Plugins.Loader;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.Telemetry
{
    internal sealed class TelemetryManager : IDisposable
    {
        /// <summary>
        /// True only after Start has succeeded and before the next Stop; EnableDisable and Dispose
        /// change it under sync.
        /// </summary>
        private bool enabled;
        /// <summary>
        /// Created only in Initialize when mustBeEnabled is set. Start depends on it, so without it
        /// a later EnableDisable(true) ends in Start's caught exception path and telemetry stays
        /// disabled.
        /// </summary>
        private IPluginMonitor monitor;
        /// <summary>
        /// Holds the configured "telemetry" plugin while running and is null after Stop.
        /// </summary>
        private IConfiguredPlugin telemetry;
        private bool mustBeEnabled;
        /// <summary>
        /// The port and token service are only stored here and are passed to
        /// TelemetryPluginServices on each Start.
        /// </summary>
        private int port;
        private AuthTokenService authTokenService;

        private readonly object sync = new object();

        public TelemetryManager(bool mustBeEnabled)
        {
            this.mustBeEnabled = mustBeEnabled;
        }
        /// <summary>
        /// Must run before EnableDisable(true), since Start reads the port, the token service and
        /// the monitor set here.
        /// </summary>
        internal void Initialize(int port, AuthTokenService authTokenService)
        {
            PolicyManagerWindowsService.GetLog().Trace("TelemetryManager.Initialize>>");
            this.port = port;
            this.authTokenService = authTokenService;

            if (mustBeEnabled)
            {
                PluginMonitorListener listener = new PluginMonitorListener();
                this.monitor = new PluginMonitor(listener, null);
                EnableDisable(true);
            }
            PolicyManagerWindowsService.GetLog().Trace("TelemetryManager.Initialize<<");
        }

        internal void EnableDisable(bool enable)
        {
            PolicyManagerWindowsService.GetLog().Trace("TelemetryManager.EnableDisable>>");
            lock (this.sync)
            {
                // Only a change of state does anything: enabling while already enabled, or
                // disabling while already disabled, is a no-op.
                if (this.enabled && !enable)
                {
                    PolicyManagerWindowsService.GetLog().Trace("TelemetryManager.EnableDisable: stop");
                    this.Stop();
                    this.enabled = false;
                }
                else if (!this.enabled && enable)
                {
                    PolicyManagerWindowsService.GetLog().Trace("TelemetryManager.EnableDisable: start");
                    // A failed Start is rolled back by Stop, so no half-configured plugin stays
                    // referenced and enabled stays false.
                    if (!this.Start())
                    {
                        this.Stop();
                        return;
                    }
                    this.enabled = true;
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("TelemetryManager.EnableDisable<<");
        }

        internal void ForceSendTelemetry()
        {
            try
            {
                // Restarts the configured plugin. This is a no-op while telemetry is stopped, and
                // failures are logged as warnings rather than thrown.
                this.telemetry?.RestartPlugin();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Warn(ex, "ForceSendTelemetry | ");
            }
        }

        /// <summary>
        /// Any exception while configuring, registering the callbacks or starting the plugins is
        /// logged as a warning, and false is returned.
        /// </summary>
        private bool Start()
        {
            PolicyManagerWindowsService.GetLog().Trace("TelemetryManager.Start>>");
            bool ret = true;
            try
            {
                // Configure plugin
                this.telemetry = this.monitor.ConfigurePlugin("telemetry");
                this.telemetry.Enable(true);

                TelemetryPluginServices services = new TelemetryPluginServices(this.authTokenService, this.port);
                this.telemetry.UsesCallbackService(services);

                // Start plugins
                string basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                this.monitor.StartPluginsAsync(Path.Combine(basePath, "plugins", "manifest.json"),
                    Path.Combine(basePath, "plugins"));
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Warn(ex, "TelemetryManager.Start | ");
                ret = false;
            }
            PolicyManagerWindowsService.GetLog().Trace("TelemetryManager.Stop<<");
            return ret;
        }
        /// <summary>
        /// Disables the plugin and drops its reference but keeps the monitor, so a later Start can
        /// configure the plugin again.
        /// </summary>
        private void Stop()
        {
            PolicyManagerWindowsService.GetLog().Trace("TelemetryManager.Stop>>");
            this.telemetry?.Enable(false);
            this.telemetry = null;
            PolicyManagerWindowsService.GetLog().Trace("TelemetryManager.Stop<<");
        }

        #region IDisposable Members

        //Implement IDisposable.
        public void Dispose()
        {
            lock (this.sync)
            {
                Dispose(true);
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Exceptions from Stop are swallowed, so disposal does not throw. With disposing set to
        /// false, as from the finalizer, nothing is done.
        /// </summary>
        private void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    this.enabled = false;
                    this.Stop();
                }
            }
            catch
            { }
        }

        ~TelemetryManager()
        {
            Dispose(false);
        }

        #endregion

    }

}
