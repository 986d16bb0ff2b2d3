/*
 * Combines the handles for one plugin name across several manifests into one handle. Enabling and
 * setting the callback service are stored here and passed on to each handle. Restart and method
 * calls run on every handle at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.Plugins.Common;

namespace Cyverex.Plugins.Loader
{
    internal class MultiConfiguredPlugin : IConfiguredPlugin
    {
        /// <summary>
        /// Keyed by manifest name, ignoring case. Each manifest holds at most one handle.
        /// </summary>
        private ConcurrentDictionary<string, IConfiguredPlugin> _originals = new ConcurrentDictionary<string, IConfiguredPlugin>(StringComparer.InvariantCultureIgnoreCase);
        internal object CallbackService { get; private set; }
        internal bool Enabled { get; private set; } = true;

        /// <summary>
        /// A handle added after Enable or UsesCallbackService were called is given the same
        /// settings, so all handles stay alike. If a manifest already has a handle, the new one is
        /// ignored.
        /// </summary>
        internal void AddOriginal(string manifest, IConfiguredPlugin configured)
        {
            if (_originals.TryAdd(manifest, configured) && configured != null)
            {
                configured.Enable(Enabled);
                configured.UsesCallbackService(CallbackService);
            }
        }
        public void Enable(bool enabled)
        {
            Enabled = enabled;
            foreach (var original in _originals.Values)
                original.Enable(enabled);
        }

        public async Task InvokeMethodAsync(string method, params object[] args)
        {
            // Finishes once every handle has finished. An exception from any handle is rethrown to
            // the caller.
            await Task.WhenAll(_originals.Values.Select(x => x.InvokeMethodAsync(method, args)));
        }

        public async Task RestartPlugin()
        {
            await Task.WhenAll(_originals.Values.Select(x => x.RestartPlugin()));
        }

        public void UsesCallbackService(object callbackService)
        {
            CallbackService = callbackService;
            foreach (var original in _originals.Values)
                original.UsesCallbackService(callbackService);
        }
    }
}
