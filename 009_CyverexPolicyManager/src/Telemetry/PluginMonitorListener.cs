using System.Threading.Tasks;
using Cyverex.Plugins.Common;

namespace Cyverex.PolicyManager.Telemetry
{
    /// <summary>
    /// The telemetry plug-in monitor's listener: the policy manager has no other plug-in to tell, so a configuration
    /// update is logged (manifest version and whether it changed anything).
    /// </summary>
    internal sealed class PluginMonitorListener : IPluginMonitorListener
    {
        public Task OnConfigurationUpdateAsync(IConfigurationUpdateData data)
        {
            PolicyManagerWindowsService.GetLog().Trace("Telemetry plug-in configuration update: manifest {0}, updated {1}", data?.ManifestVersion, data?.Updated);
            return Task.FromResult(0);
        }
    }
}
