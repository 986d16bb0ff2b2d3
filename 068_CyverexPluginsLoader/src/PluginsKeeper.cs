/*
 * Keeps the running plugins by name and starts or stops them from plugin descriptions. A
 * configuration registered per name before startup decides whether a plugin with a binary runs as
 * a process, and whether it gets a callback service. Disabled or binary-less plugins get an inert
 * PayloadPlugin instead. Failures to start, stop or invoke are logged and swallowed, and both maps
 * compare names ignoring case.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using log4net;

namespace Cyverex.Plugins.Loader
{
    internal class PluginsKeeper : IDisposable
    {
        /// <summary>
        /// TryAdd keeps the first configuration registered for a name and ignores later ones.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConfiguredPlugin> _configuredPlugins = new ConcurrentDictionary<string, ConfiguredPlugin>(StringComparer.InvariantCultureIgnoreCase);
        private readonly ConcurrentDictionary<string, PayloadPlugin> _plugins = new ConcurrentDictionary<string, PayloadPlugin>(StringComparer.InvariantCultureIgnoreCase);

        public ILog Log { get; set; }

        internal void Configure(string pluginName, ConfiguredPlugin configuredPlugin)
        {
            _configuredPlugins.TryAdd(pluginName, configuredPlugin);
        }

        internal void StartNew(IDictionary<string, PluginDescription> plugins)
        {
            foreach (var plugin in plugins)
                StartNew(plugin.Key, plugin.Value);
        }

        internal void StartNew(string name, PluginDescription pluginDescr)
        {
            Log?.Info("Plugins: Starting plugin " + name + "...");
            try
            {
                var plugin = CreatePluginWrapper(name, pluginDescr);
                plugin.Start();
                // Added only after Start succeeds, so a plugin that failed to start is not tracked
                // and a later Stop only warns. If the name is already tracked, TryAdd keeps the
                // existing entry and the new plugin is not stored.
                _plugins.TryAdd(name, plugin);
            }
            catch (Exception exn)
            {
                Log?.Error("Plugins: Cannot start plugin '" + name + "'", exn);
            }
        }

        /// <summary>
        /// For example, a description with Binary "x.exe" and no configuration gives a
        /// BinaryPlugin, and the same with Enabled false gives a PayloadPlugin. An empty Binary
        /// gives a PayloadPlugin whatever the configuration says.
        /// </summary>
        private PayloadPlugin CreatePluginWrapper(string name, PluginDescription pluginDescr)
        {
            _configuredPlugins.TryGetValue(name, out var pluginConfig);

            if (!string.IsNullOrEmpty(pluginDescr.Binary)) 
            {
                //enabled by default unless state is available and indicates that the plugin is explicitly disabled via config

                if (pluginConfig == null || pluginConfig.Enabled)
                {
                    //prepare callback service object for the plugin

                    object callbackService = pluginConfig?.CallbackService;

                    return callbackService == null ? new BinaryPlugin(pluginDescr){Log = Log} 
                        : new BinaryPluginWithCallbacks(pluginDescr, callbackService){Log = Log};
                }
            }

            return new PayloadPlugin();
        }

        internal void Stop(IEnumerable<string> plugins)
        {
            foreach (string plugin in plugins) 
                Stop(plugin);
        }

        internal void Stop(string name)
        {
            Log?.Info("Plugins: Stopping plugin " + name + "...");
            if (_plugins.TryGetValue(name, out var plugin))
            {
                try
                {
                    plugin.Stop();
                }
                catch (Exception exn)
                {
                    Log?.Error("Plugins: Cannot stop plugin '" + name + "'", exn);
                }
                // Removed even when Stop threw, so a plugin that failed to stop is not left
                // tracked.
                _plugins.TryRemove(name, out _);
            }
            else
            {
                Log?.Warn("Plugins: Cannot stop plugin '" + name + "' because it's missing for some reason");
            }
        }

        internal void Invoke(string name, string method, params object[] args) {

            Log?.Info($"Plugins: Invoke plugin {name} method {method}...");
            // PayloadPlugin instances cannot be invoked; they fall into the same warning branch as
            // names that are not tracked.
            if (_plugins.TryGetValue(name, out var plugin) && plugin is BinaryPlugin binaryPlugin)
            {
                try
                {
                    binaryPlugin.Invoke(method, args);
                }
                catch (Exception exn)
                {
                    Log?.Error("Plugins: Cannot invoke plugin '" + name + "'", exn);
                }
            }
            else
            {
                Log?.Warn("Plugins: Cannot invoke plugin '" + name + "' because it's missing for some reason");
            }
        }

        public void Dispose()
        {
            // ConcurrentDictionary.Keys returns a snapshot, so removals made by Stop do not
            // disturb this enumeration.
            Stop(_plugins.Keys);
        }
    }
}
