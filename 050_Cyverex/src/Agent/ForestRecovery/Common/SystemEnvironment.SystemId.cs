using DeviceId;
using log4net;

namespace Cyverex.Agent.ForestRecovery.Common
{
    public partial class SystemEnvironment
    {
        /// <summary>
        /// The machine's id: a hash of the machine name and the wired network adapters' MAC
        /// addresses, so it stays the same across restarts of the agent.
        /// </summary>
        private static string GetSystemId(ILog logger)
        {
            var systemId = new DeviceIdBuilder()
                .AddMachineName()
                .AddMacAddress(excludeWireless: true, excludeDockerBridge: true)
                .ToString();
            logger.Debug($"System id: {systemId}");
            return systemId;
        }
    }
}
