using System.Threading.Tasks;
using Cyverex.Plugins.Common;

namespace Cyverex.Plugins.Loader
{
    /// <summary>
    /// With several manifests, each StartPluginsAsync call adds one more monitored manifest.
    /// </summary>
    public interface IPluginMonitor : System.IDisposable
    {
        /// <summary>
        /// Call to start monitoring the manifest file and start corresponding plugins.
        /// Additional plugins can be loaded with the same call.
        /// </summary>
        Task StartPluginsAsync(string manifestFile, string pluginsPath);

        /// <summary>
        /// Call to enable binary plugins functions. 
        /// </summary>
        IConfiguredPlugin ConfigurePlugin(string pluginName);

        /// <summary>
        /// Host must call to check for updates.
        /// </summary>
        Task CheckUpdateAsync();
        /// <summary>
        /// Sets the environment variable in the host process and passes it on to every running
        /// plugin.
        /// </summary>
        Task SetVariableAsync(string name, string value);
    }

    public enum updateOperationKind
    {
        Started,
        Finished,
        DownloadStarted,
        DownloadCompleted,
        DownloadError,
    }

    public enum PluginUpdateKind
    {
        Init,
        Added, Updated, Removed
    }

    public interface IPluginMonitorListener2
    {
        Task OnPluginUpdatedAsync(string name, PluginUpdateKind kind, PluginDescription description);
        Task OnUpdateOperation(string plugin, updateOperationKind kind, string details = null);
    }

    /// <summary>
    /// Configuration is keyed by plugin name and must be obtained before plugins start so that
    /// callbacks and the enabled flag are used.
    /// </summary>
    public interface IConfiguredPlugin {
        void UsesCallbackService(object callbackService);
        void Enable(bool enabled);
        Task RestartPlugin();
        Task InvokeMethodAsync(string method, params object[] args);
    }
}
