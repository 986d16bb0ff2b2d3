/*
 * Gives callers a handle to one named plugin inside a PluginMonitor. Restarting and invoking a
 * method are passed to the monitor with the stored plugin name. The Enable flag and the callback
 * service are only stored here, and Enabled starts as true.
 */
using System;
using System.Threading.Tasks;
using Cyverex.Plugins.Common;

namespace Cyverex.Plugins.Loader
{
    internal class ConfiguredPlugin : IConfiguredPlugin
    {
        /// <summary>
        /// The monitor that owns the plugin. Every asynchronous call on this handle goes through
        /// it.
        /// </summary>
        private readonly PluginMonitor _monitor;
        private readonly string _pluginName;
        internal object CallbackService { get; private set; }
        internal bool Enabled { get; private set; } = true;

        internal ConfiguredPlugin(PluginMonitor monitor, string pluginName)
        {
            _monitor = monitor;
            _pluginName = pluginName;
        }

        public async Task RestartPlugin()
        {
            await _monitor.RestartPluginAsync(_pluginName);
        }

        public async Task InvokeMethodAsync(string method, params object[] args)
        {
            await _monitor.InvokePluginMethodAsync(_pluginName, method, args);
        }

        public void UsesCallbackService(object callbackService)
        {
            CallbackService = callbackService;
        }

        public void Enable(bool enabled)
        {
            Enabled = enabled;
        }
    }
}
