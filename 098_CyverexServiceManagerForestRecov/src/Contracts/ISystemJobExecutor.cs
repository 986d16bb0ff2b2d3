/*
 * Declares three asynchronous operations that run a system job inside a job action: recovery with
 * a RestoreSystemJobTarget, backup with a BackupSystemJobTarget and verification with a
 * SystemJobTarget, each also given a unique target name and a history item name.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ForestRecovery.Models;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface ISystemJobExecutor
{
    Task RecoverAsync(IJobActionContext context, job systemJob, RestoreSystemJobTarget target, string targetUniqueName, string historyItemName);

    Task BackupAsync(IJobActionContext context, job systemJob, BackupSystemJobTarget target, string targetUniqueName, string historyItemName);

    Task VerifyAsync(IJobActionContext context, job systemJob, SystemJobTarget target, string targetUniqueName, string historyItemName);
}
