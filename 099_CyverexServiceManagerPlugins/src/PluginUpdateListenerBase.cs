/*
 * Gives every IPluginUpdateListener callback a do-nothing default, so a derived listener overrides
 * only the events it handles.
 */
using System.Threading.Tasks;
using Cyverex.Plugins.Common;
using Cyverex.Plugins.Loader;

namespace Cyverex.ServiceManager.Plugins
{
    /// <summary>
    /// Helper base class for plugin update listener.
    /// </summary>
    public abstract class PluginUpdateListenerBase : IPluginUpdateListener
    {
        /// <doc-ignore/>
        public virtual Task OnConfigurationUpdateAsync(IConfigurationUpdateData data)
        {
            // Returns an already completed task, so callers awaiting the listener move on at once.
            return Task.CompletedTask;
        }

        /// <doc-ignore/>
        public virtual Task OnUpdateOperation(string plugin, updateOperationKind kind, string details = null)
        {
            return Task.CompletedTask;
        }

        /// <doc-ignore/>
        public virtual Task OnPluginUpdatedAsync(string name, PluginUpdateKind kind, PluginDescription descr)
        {
            return Task.CompletedTask;
        }
    }
}
