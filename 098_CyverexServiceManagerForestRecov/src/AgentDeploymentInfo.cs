/*
 * Groups one deployment's virtual machine and managed host record with an exception slot for each
 * of its installation, approval and heartbeat stages.
 */
namespace Cyverex.ServiceManager.ForestRecovery
{
    using Microsoft.Azure.Management.Compute.Fluent;
    using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
    using System;
    using Hosts = Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

    internal class AgentDeploymentInfo
    {
        internal IVirtualMachine VM { get; set; }

        /// <summary>
        /// Yields null while VM is unset, through the null-conditional access after the cast.
        /// </summary>
        internal String Name { get => ((IHasName)VM)?.Name; }

        internal Hosts.managedHost Host { get; set; }

        internal Exception InstallationResult { get; set; }

        internal Exception ApprovalResult { get; set; }

        internal Exception HeartbeatResult { get; set; }
    }
}
