/*
 * Bundles a deployment's parsed output with its raw output text and the virtual machine entries it
 * produced.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.ForestRecovery
{
    /// <summary>
    /// The result of the deployment
    /// </summary>
    public class DeploymentResult
    {
        public DeploymentOutput Output { get; set; }
        public string RawOutput { get; set; }
        public azureVirtualMachine[] Machines { get; set; }
    }
}
