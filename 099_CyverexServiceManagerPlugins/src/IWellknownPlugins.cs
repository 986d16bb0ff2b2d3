/*
 * Gives access to the plugin monitor, which callers treat as possibly null.
 */
using Cyverex.Plugins.Loader;

namespace Cyverex.ServiceManager.Plugins;

public interface IWellknownPlugins
{
    IPluginMonitor Monitor { get; }
}
