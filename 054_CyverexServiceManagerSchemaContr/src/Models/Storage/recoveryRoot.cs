/*
 * Singleton entity that groups arrays of storages, backup sets, plans, domain controllers,
 * forests, recovery sites and agent tasks. All of them are plain auto-properties rather than
 * GetMember/SetMember accessors.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Storage;

public class recoveryRoot : singletonEntity
{
    public fileStorage[] storages { get; set; }

    public backupSet[] backupSets { get; set; }

    /// <summary>
    /// The property names say "plans", but the elements are job types: domainControllersBackupJob
    /// here and activeDirectoryRecoveryJob in recoveryPlans.
    /// </summary>
    public domainControllersBackupJob[] backupPlans { get; set; }

    public activeDirectoryRecoveryJob[] recoveryPlans { get; set; }

    public persistentDomainController[] controllers { get; set; }

    public persistentForest[] forests { get; set; }

    public cloudRecoverySite[] recoverySites { get; set; }

    public agentTask[] agentTasks { get; set; }
}
