/*
 * Fans each plugin monitor notification out to every registered IPluginUpdateListener, awaiting
 * them one at a time in registration order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.Plugins.Common;
using Cyverex.Plugins.Loader;

namespace Cyverex.ServiceManager.Plugins
{
    internal class PluginMonitorListener(IEnumerable<IPluginUpdateListener> pluginListeners) : IPluginMonitorListener2
    {
        /// <summary>
        /// The injected sequence is enumerated once here, so later changes to its source are not
        /// seen.
        /// </summary>
        private readonly List<IPluginUpdateListener> _pluginListeners = pluginListeners.ToList();

        public async Task OnConfigurationUpdateAsync(IConfigurationUpdateData data)
        {
            // Listeners run one after another. If one throws, the rest are not called for that
            // event and the exception reaches the caller.
            foreach (var listener in _pluginListeners)
            {
                await listener.OnConfigurationUpdateAsync(data);
            }
        }

        public async Task OnPluginUpdatedAsync(string name, PluginUpdateKind kind, PluginDescription descr)
        {
            foreach (var listener in _pluginListeners)
            {
                await listener.OnPluginUpdatedAsync(name, kind, descr);
            }
        }

        public async Task OnUpdateOperation(string plugin, updateOperationKind kind, string details = null)
        {
            foreach (var listener in _pluginListeners)
            {
                await listener.OnUpdateOperation(plugin, kind, details);
            }
        }
    }
}
