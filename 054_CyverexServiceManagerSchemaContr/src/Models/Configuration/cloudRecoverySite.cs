using System;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Base recovery site class.
/// </summary>
public class cloudRecoverySite : persistentEntity
{
    /// <summary>
    /// Name of the recovery site.
    /// </summary>
    public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }

    /// <summary>
    /// Cloud subscription.
    /// </summary>
    public cloudSubscription subscription { get => GetMember<cloudSubscription>("subscription"); set => SetMember(value, "subscription"); }

    /// <summary>
    /// Storage location of the recovery site.
    /// </summary>
    public networkStorage storage { get => GetMember<networkStorage>("storage"); set => SetMember(value, "storage"); }

    /// <summary>
    /// Azure resource group.
    /// </summary>
    public string resourceGroup { get => GetMember<string>("resourceGroup"); set => SetMember(value, "resourceGroup"); }

    /// <summary>
    /// Cloud region.
    /// </summary>
    public string region { get => GetMember<string>("region"); set => SetMember(value, "region"); }

    /// <summary>
    /// VM size (Standard_DS2_v2).
    /// </summary>
    public string vmSize { get => GetMember<string>("vmSize"); set => SetMember(value, "vmSize"); }

    /// <summary>
    /// Network address space (10.10.0.0/16).
    /// </summary>
    public string vnetAddresses { get => GetMember<string>("vnetAddresses"); set => SetMember(value, "vnetAddresses"); }

    /// <summary>
    /// Deployment resource name prefix.
    /// </summary>
    [Attributes.System]
    public string uniqueResourcePrefix { get => GetMember<string>("uniqueResourcePrefix"); set => SetMember(value, "uniqueResourcePrefix"); }

    /// <summary>
    /// Gets or sets login name for new VMs.
    /// </summary>
    public string adminUserName { get => GetMember<string>("adminUserName"); set => SetMember(value, "adminUserName"); }

    /// <summary>
    /// Gets or sets login password for new VMs.
    /// </summary>
    [Confidential]
    public string adminPassword { get => GetMember<string>("adminPassword"); set => SetMember(value, "adminPassword"); }

    /// <summary>
    /// Deploy Azure bastion (site-to-site access).
    /// </summary>
    public bool deployBastion { get => GetMember<bool>("deployBastion"); set => SetMember(value, "deployBastion"); }

    /// <summary>
    /// Deploy public IP for created VMs.
    /// </summary>
    public bool deployVmPublicIp { get => GetMember<bool>("deployVmPublicIp"); set => SetMember(value, "deployVmPublicIp"); }

    /// <summary>
    /// Last deployment date and time.
    /// </summary>
    [Attributes.System]
    public DateTime lastDeployedDateTime { get => GetMember<DateTime>("lastDeployedDateTime"); set => SetMember(value, "lastDeployedDateTime"); }

    /// <summary>
    /// Azure Relay connection string.
    /// </summary>
    [Attributes.System]
    public string relayConnectionString { get => GetMember<string>("relayConnectionString"); set => SetMember(value, "relayConnectionString"); }

    /// <summary>
    /// Storage account name.
    /// </summary>
    [Attributes.System]
    public string storageAccountName { get => GetMember<string>("storageAccountName"); set => SetMember(value, "storageAccountName"); }

    /// <summary>
    /// Storage account access key.
    /// </summary>
    [Attributes.System, Confidential]
    public string storageAccountKey { get => GetMember<string>("storageAccountKey"); set => SetMember(value, "storageAccountKey"); }

    /// <summary>
    /// Deployment (internal usage).
    /// </summary>
    [Attributes.System, Confidential]
    public string deploymentResult { get => GetMember<string>("deploymentResult"); set => SetMember(value, "deploymentResult"); }

    /// <summary>
    /// Portal link (computed).
    /// </summary>
    [Computed, ReadOnly]
    public string portalLink { get => GetMember<string>("portalLink"); set => SetMember(value, "portalLink"); }

    /// <summary>
    /// Resource group is in running state.
    /// </summary>
    [Computed, ReadOnly]
    public bool isRunning { get => GetMember<bool>("isRunning"); set => SetMember(value, "isRunning"); }

    /// <summary>
    /// Recovery plan identifier (AD Forest Recovery Job).
    /// </summary>
    [Attributes.System]
    public string recoveryPlanId { get => GetMember<string>("recoveryPlanId"); set => SetMember(value, "recoveryPlanId"); }

    /// <summary>
    /// Stand-by recovery site.
    /// </summary>
    [Attributes.System]
    public bool isStanbyForest { get => GetMember<bool>("isStanbyForest"); set => SetMember(value, "isStanbyForest"); }

    /// <summary>
    /// Deployment status.
    /// </summary>
    [Attributes.System]
    public cloudSiteDeploymentStatus deploymentStatus { get => GetMember<cloudSiteDeploymentStatus>("deploymentStatus"); set => SetMember(value, "deploymentStatus"); }

    /// <summary>
    /// Log messages from deployment.
    /// </summary>
    public executionMessage[] deploymentMessages { get => GetMember<executionMessage[]>("deploymentMessages"); set => SetMember(value, "deploymentMessages"); }

    /// <summary>
    /// Recovery status.
    /// </summary>
    [Attributes.System]
    public cloudSiteRecoveryStatus recoveryStatus { get => GetMember<cloudSiteRecoveryStatus>("recoveryStatus"); set => SetMember(value, "recoveryStatus"); }

    /// <summary>
    /// Last health check result.
    /// </summary>
    [Attributes.System]
    public executionResult lastHealthCheckResult { get => GetMember<executionResult>("lastHealthCheckResult"); set => SetMember(value, "lastHealthCheckResult"); }

    /// <summary>
    /// Log messages from health check.
    /// </summary>
    public executionMessage[] healthCheckMessages { get => GetMember<executionMessage[]>("healthCheckMessages"); set => SetMember(value, "healthCheckMessages"); }

    /// <summary>
    /// Deployed virtual machines.
    /// </summary>
    public cloudVirtualMachine[] deployedMachines { get => GetMember<cloudVirtualMachine[]>("deployedMachines"); set => SetMember(value, "deployedMachines"); }

    /// <summary>
    /// Recovery plan (job with steps, referenced with identifier).
    /// </summary>
    public forestRecoveryJob recoveryPlan { get => GetMember<forestRecoveryJob>("recoveryPlan"); set => SetMember(value, "recoveryPlan"); }

    /// <summary>
    /// Managed hosts.
    /// </summary>
    public managedHost[] hosts { get => GetMember<managedHost[]>("hosts"); set => SetMember(value, "hosts"); }

    /// <summary>
    /// Azure availability zone.
    /// </summary>
    public string availabilityZone { get => GetMember<string>("availabilityZone"); set => SetMember(value, "availabilityZone"); }
}
