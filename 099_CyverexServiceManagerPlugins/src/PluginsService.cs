/*
 * Starts the plugin subsystem in a fixed order. It prepares the telemetry plugin from its stored
 * settings, initializes the risk assessment and product update services, and then starts plugins
 * from three manifest files in the product's plugins folder. Each step runs through a wrapper that
 * logs its exception, so one failed step does not stop the later ones. Plugin events raised by the
 * monitor are passed on to all injected update listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Cyverex.Plugins.Loader;
using Cyverex.ServiceManager.Authentication.Contracts;
using Cyverex.ServiceManager.Plugins.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;

namespace Cyverex.ServiceManager.Plugins
{
    internal class PluginsService(IRequestService requestService,
            ILog logger,
            IAuthenticationService authenticationService,
            IRiskAssessmentSettingsService riskAssessmentSettingsService,
            IEnumerable<IPluginUpdateListener> pluginListeners,
            IProductUpdateService productUpdateService,
            TelemetryReporterService telemetryReporter)
            : IPluginsService, IWellknownPlugins
    {
        /// <summary>
        /// Directory of the entry assembly; the plugins folder and its manifests are resolved under
        /// it.
        /// </summary>
        private readonly string productFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        private readonly string defaultTelemetryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Cyverex Software\Guardian\Telemetry";

        /// <summary>
        /// The monitor reports plugin events through a PluginMonitorListener, which forwards them
        /// to each injected listener.
        /// </summary>
        public IPluginMonitor Monitor { get; } = new MultiPluginMonitor(new PluginMonitorListener(pluginListeners), logger);

        /// <summary>
        /// 启动插件服务。
        /// </summary>
        public async Task StartAsync()
        {
            await SafeStartAsync(PrepareTelemetryAsync);
            await SafeStartAsync(PrepareRiskAssessmentAsync);
            // Passes this instance, which also implements IWellknownPlugins, to the product update
            // service.
            await SafeStartAsync(() => productUpdateService.InitAsync(this));
            await SafeStartAsync(StartPluginsAsync);
        }

        /// <summary>
        /// 准备插件遥测功能。
        /// </summary>
        private async Task PrepareTelemetryAsync()
        {
            var settings = await CreateSettingsEntityAsync();
            var plugin = Monitor.ConfigurePlugin("telemetry");
            // The plugin is enabled or disabled according to the stored flag. The callback service
            // is attached only when it is enabled, while the reporter is initialized with the
            // plugin in both cases.
            plugin.Enable(settings.enabled);
            if (settings.enabled)
            {
                var service = new TelemetryPluginServices(authenticationService, requestService);
                plugin.UsesCallbackService(service);
            }

            telemetryReporter.Init(plugin);
        }

        /// <summary>
        /// 启动所有插件。
        /// </summary>
        private async Task StartPluginsAsync()
        {
            // Manifests are started one after another. Because this whole method is a single
            // SafeStartAsync step, an exception from one manifest skips the manifests after it.
            await Monitor.StartPluginsAsync(Path.Combine(productFolder, "plugins", "manifest.json"), Path.Combine(productFolder, "plugins"));
            await Monitor.StartPluginsAsync(Path.Combine(productFolder, "plugins", "product.manifest.json"), Path.Combine(productFolder, "plugins"));
            await Monitor.StartPluginsAsync(Path.Combine(productFolder, "plugins", "threats.manifest.json"), Path.Combine(productFolder, "plugins"));
        }

        /// <summary>
        /// 安全启动前置插件等信息。
        /// </summary>
        private async Task SafeStartAsync(Func<Task> factory)
        {
            try
            {
                await factory();
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the awaiting caller sees a completed
                // task.
                logger.Error("Failed to start plugins", ex);
            }
        }

        private async Task<telemetrySettings> CreateSettingsEntityAsync()
        {
            try
            {
                var settings = await requestService.TryGetAsync<telemetrySettings>(GraphPath.TelemetrySettings);
                // When no settings entity exists yet, a default one is built, enabled and pointing
                // at the default telemetry folder. It is saved back so later starts read it
                // instead of recreating it.
                if (settings == null)
                {
                    settings = new telemetrySettings
                    {
                        id = "5bb02527-2444-40ff-9fa4-9b95dceb02c8",
                        name = Messages.Telemetry_SettingName,
                        description = Messages.Telemetry_SettingDescription,
                        enabled = true,
                        path = defaultTelemetryPath
                    };
                    await requestService.CreateAsync(GraphPath.TelemetrySettings, settings);
                }
                return settings;
            }
            catch (Exception ex)
            {
                // On failure the error is logged and null is returned.
                logger.Error("Failed to create telemetry settings entity: ", ex);
            }
            return null;
        }

        /// <summary>
        /// 准备插件风险评估通知功能。
        /// </summary>
        private Task PrepareRiskAssessmentAsync()
        {
            return riskAssessmentSettingsService.InitAsync();
        }
    }
}
