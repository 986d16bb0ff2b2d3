/*
 * Holds one cloud VM deployment's state: the VM facade, its managed host, and exceptions recorded
 * for installation, approval and heartbeat.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.Cloud;

class CloudDeploymentInfo
{
	internal IVirtualMachineFacade VM { get; set; }

	/// <summary>
	/// Null whenever no VM facade has been set.
	/// </summary>
	internal string Name { get { return VM?.Name; } }

	internal managedHost Host { get; set; }

	internal Exception InstallationResult { get; set; }

	internal Exception ApprovalResult { get; set; }

	internal Exception HeartbeatResult { get; set; }
}
