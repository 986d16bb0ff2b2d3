using Cyverex.Plugins.Common;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.Plugins.Loader
{
    /// <summary>
    /// Host agnostic helper class for keeping track of plugins updates.
    /// Use StartPluginsAsync to start monitoring a manifest file.
    /// Needs to be called from the plugin host periodically with CheckUpdateAsync for things to work.
    /// Additional configuration calls for plugins are provided for configuring exchange mechanism and callbacks.
    /// Constructor requires instance of ILog for logging.
    /// </summary>
    public class MultiPluginMonitor : IDisposable, IPluginMonitor
    {
        private readonly ILog _logger;
        private readonly IPluginMonitorListener2 _notificationListener;
        /// <summary>
        /// Keyed by manifest file path with the default comparer, so adding the same manifest twice
        /// throws from Dictionary.Add.
        /// </summary>
        private readonly Dictionary<string, PluginMonitor> _monitors = new Dictionary<string, PluginMonitor>();
        private readonly ConcurrentDictionary<string, string> _pluginToManifestMap = new ConcurrentDictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        private readonly ConcurrentDictionary<string, MultiConfiguredPlugin> _configuredPlugins = new ConcurrentDictionary<string, MultiConfiguredPlugin>(StringComparer.InvariantCultureIgnoreCase);

        public MultiPluginMonitor(IPluginMonitorListener2 notificationListener, ILog logger)
        {
            _logger = logger;
            _notificationListener = notificationListener;
        }

        /// <summary>
        /// Each manifest gets its own PluginMonitor; plugins configured earlier are wired into it
        /// before its plugins start.
        /// </summary>
        public async Task StartPluginsAsync(string manifestFile, string pluginsPath)
        {
            PluginMonitor monitor = new PluginMonitor(new MultiManifestListener(_notificationListener, manifestFile, _pluginToManifestMap), _logger);
            _monitors.Add(manifestFile, monitor);

            // Every configuration made so far is forwarded to the new monitor, so ConfigurePlugin
            // may be called before or after StartPluginsAsync.
            foreach (var cp in _configuredPlugins)
                cp.Value.AddOriginal(manifestFile, monitor.ConfigurePlugin(cp.Key));

            await monitor.StartPluginsAsync(manifestFile, pluginsPath);
        }

        /// <summary>
        /// Only the first configuration for a name is kept; a later call with the same name returns
        /// a fresh object that no monitor ever sees.
        /// </summary>
        public IConfiguredPlugin ConfigurePlugin(string pluginName)
        {
            MultiConfiguredPlugin config = new MultiConfiguredPlugin();
            if (_configuredPlugins.TryAdd(pluginName, config))
                foreach (var m in _monitors)
                    config.AddOriginal(m.Key, m.Value.ConfigurePlugin(pluginName));
            return config;
        }

        public async Task CheckUpdateAsync()
        {
            // Monitors are checked concurrently; one failing check faults the combined task, but
            // the other checks still run to completion.
            await Task.WhenAll(_monitors.Values.Select(x => x.CheckUpdateAsync()));
        }

        /// <summary>
        /// Changes the environment variable value for the current process and communicates it to all running plugins.
        /// </summary>
        public async Task SetVariableAsync(string name, string value)
        {
            // The current process is updated first, so plugins started later inherit the new
            // value.
            Environment.SetEnvironmentVariable(name, value);
            await Task.WhenAll(_monitors.Values.Select(x => x.SetVariableAsync(name, value)));
        }

        /// <summary>
        /// Clearing the map lets a later StartPluginsAsync reuse the same manifest path without a
        /// duplicate key error.
        /// </summary>
        public void Dispose()
        {
            foreach(var monitor in _monitors.Values)
                monitor.Dispose();
            _monitors.Clear();
        }
    }
}
