/*
 * Contract for deploying an agent to a host and retrieving its logs to a destination path. It also
 * installs agents on virtual machines for a recovery site, reporting progress through
 * IActionMessages.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Cloud
{
    public interface ICloudAgentManagementService
    {
        Task<deployStatus> DeployAsync(string hostId, IActionMessages messages, CancellationToken token);
        Task<string> RetrieveLogsAsync(string hostId, string destinationPath, IActionMessages messages, CancellationToken token);
        Task InstallAgentsAsync(IEnumerable<IVirtualMachineFacade> machines, cloudRecoverySite site, IActionMessages messages, CancellationToken cancellationToken);
    }
}
