/*
 * Callback contract through which plugin configuration changes, plugin updates and update
 * operations are pushed to interested services.
 */
using Cyverex.Plugins.Common;
using Cyverex.Plugins.Loader;

namespace Cyverex.ServiceManager.Plugins;

public interface IPluginUpdateListener
{
    Task OnConfigurationUpdateAsync(IConfigurationUpdateData data);

    Task OnPluginUpdatedAsync(string name, PluginUpdateKind kind, PluginDescription descr);

    Task OnUpdateOperation(string plugin, updateOperationKind kind, string details = null);
}
