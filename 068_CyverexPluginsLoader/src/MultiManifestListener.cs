/*
 * Wraps the listener for one manifest and records in a shared map which manifest each plugin came
 * from. It then passes every notification on unchanged.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Cyverex.Plugins.Common;

namespace Cyverex.Plugins.Loader
{
    internal class MultiManifestListener : IPluginMonitorListener2
    {
        private readonly IPluginMonitorListener2 _original;
        private readonly string _manifest;
        /// <summary>
        /// Shared by all wrappers, so it maps each plugin name to one manifest name.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _pluginToManifestMap;

        internal MultiManifestListener(IPluginMonitorListener2 original, string manifest, ConcurrentDictionary<string, string> map)
        {
            _original = original;
            _manifest = manifest;
            _pluginToManifestMap = map;
        }

        /// <summary>
        /// The map is updated before the wrapped listener is called, so the listener already sees
        /// the current owner.
        /// </summary>
        public async Task OnPluginUpdatedAsync(string name, PluginUpdateKind kind, PluginDescription description)
        {
            // TryAdd keeps the first manifest that reported a name, so later Init, Added or
            // Updated calls from another manifest do not change its owner. Removed drops the name
            // whichever manifest sends it.
            if (kind != PluginUpdateKind.Removed)
                _pluginToManifestMap.TryAdd(name, _manifest);
            else
                _pluginToManifestMap.TryRemove(name, out var m);

            await _original.OnPluginUpdatedAsync(name, kind, description);
        }

        public Task OnUpdateOperation(string plugin, updateOperationKind kind, string details = null)
        {
            return _original.OnUpdateOperation(plugin, kind, details);
        }
    }
}
