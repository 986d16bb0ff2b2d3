/*
 * Extends IJobWorkflowItem with one controller's part in a forest recovery: its target, FSMO
 * roles, recovery method, domain, DNS role and client addresses, settings and backup, plus
 * asynchronous init, connect, verify and state calls.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IRecoveryWorkflowItem : IJobWorkflowItem
{
    ForestRecoveryTarget Target { get; }

    bool Connected { get; }

    string[] FsmoRoles { get; }

    controllerRecoveryMethod Method { get; }

    bool IsRootDomain { get; }

    bool IsDnsServer { get; }

    string[] ClientDnsAddresses { get; }

    string Domain { get; }

    forestRecoveryDCSettings Settings { get; }

    backupSet Backup { get; }

    /// <summary>
    /// ComputerPassword is the only settable member; every other property is read-only.
    /// </summary>
    string ComputerPassword { get; set; }

    hostAddress GetTargetHostAddress();

    Task InitAsync();

    /// <summary>
    /// Returns a hostAddress asynchronously, as the synchronous GetTargetHostAddress above returns
    /// one directly.
    /// </summary>
    Task<hostAddress> ConnectAsync(IJobActionContext context);

    Task VerifyAsync(IJobActionContext context);

    Task<RecoveryItemState> GetStateAsync();

    Task<executionResult> UpdateVerificationStateAsync();

    /// <summary>
    /// Takes a parent execution path, while UpdateVerificationStateAsync takes nothing and returns
    /// an executionResult.
    /// </summary>
    Task ResetVerificationStateAsync(string parentExecutionPath);
}
