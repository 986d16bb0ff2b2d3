using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts
{
    /// <summary>
    /// Builds and adjusts the backup and forest recovery jobs: master backup, master controller
    /// recovery, custom and standby recovery plans, plus per-host backups. Most methods create job
    /// records and return them; the Update and Change methods alter existing records by ID. The
    /// standby backup update returns one ControllerSettingsBackup per controller setting, so
    /// callers can use IsChanged to act only on controllers whose selected backup moved to a
    /// different backup ID. The password parameters on ChangeForestSettingsAsync are only
    /// meaningful for temporary controller recovery and default to null otherwise, and the DNS
    /// installation defaults to already installed. Two overloads of UpdateVerificationAsync exist;
    /// the one with an instance ID targets the job on that instance, while the other leaves the
    /// instance to the implementation. The forest recovery job takes the forest's fully qualified
    /// name and a point in time, and the one-DC-per-domain flag limits how many controllers each
    /// new site gets.
    /// </summary>
    public interface IForestJobsService
    {
        /// <summary>
        /// Create new backup job optimized for active forest protection using latest enhancements
        /// </summary>
        /// <param name="jobName">Job display name</param>
        /// <param name="storages">Output backup storages</param>
        Task<job> CreateMasterBackupJobAsync(string jobName, IEnumerable<networkStorage> storages);

        /// <summary>
        /// Create forest recovery job and configure it for target controller recovery preferences
        /// </summary>
        Task<job> CreateMasterControllerRecoveryJobAsync();

        /// <summary>
        /// Create custom forest recovery job for assets defined in backup set
        /// </summary>
        /// <param name="backups">Domain controller host backups</param>
        /// <param name="discoveryKind">Discovery method to use when populating the plan</param>
        Task<job> CreateCustomForestRecoveryJobAsync(IEnumerable<softLink> backups, planPopulationMethod discoveryKind);

        /// <summary>
        /// Create new controller recovery job to Azure DR site using backup set from master backup given point in time
        /// </summary>
        /// <param name="forest">Fully qualified domain name of the active directory forest</param>
        /// <param name="pointInTime">Point in time for forest infrastructure recovery</param>
        /// <param name="oneDcPerDomain">Should new recovery sites be limited to one DC per domain approach</param>
        Task<job> CreateForestRecoveryJobAsync(string forest, DateTime pointInTime, bool oneDcPerDomain);

        /// <summary>
        /// Create standby DR plan responsible for maintaining warm recovery site using protected controller backups
        /// </summary>
        /// <param name="forest">Fully qualified domain name of the active directory forest</param>
        /// <param name="oneDcPerDomain">Should new recovery sites be limited to one DC per domain approach</param>
        /// <param name="subscription">Subscriptions hosting preferred recovery site</param>
        Task<job> CreateStandbyForestRecoveryJobAsync(string forest, bool oneDcPerDomain, softLink subscription);

        /// <summary>
        /// Create forest recovery settings and associate it with existing job
        /// </summary>
        /// <param name="jobId">Job record ID</param>
        /// <param name="backups">Domain controller host backups</param>
        /// <param name="discoveryKind">Discovery method to use when populating the plan</param>
        Task AddForestSettingsAsync(string jobId, IEnumerable<softLink> backups, planPopulationMethod discoveryKind);

        /// <summary>
        /// Change settings to reflect recovery preferences based on supplied method
        /// </summary>
        /// <param name="settingId">Setting to update</param>
        /// <param name="newMethod">New method to use for controller recovery plan</param>
        /// <param name="targetUserName">Used when <see cref="controllerRecoveryMethod.RecoverUsingTemporaryControllers"/> is specified, admin account with Domain Admins group membership or equivalent to consider for promotion after DC is created</param>
        /// <param name="targetUserPassword">Used when <see cref="controllerRecoveryMethod.RecoverUsingTemporaryControllers"/> is specified, admin account clear-text password</param>
        /// <param name="dsrmPassword">Used when <see cref="controllerRecoveryMethod.RecoverUsingTemporaryControllers"/> is specified, Directory Services recovery mode password to use in Domain Controller promotion</param>
        /// <param name="dnsServerInstallation">Used when <see cref="controllerRecoveryMethod.RecoverUsingTemporaryControllers"/> is specified, gets intormationion about target host DNS server installation</param>
        /// <param name="preferredDnsServer">Used when <see cref="controllerRecoveryMethod.RecoverUsingTemporaryControllers"/> is specified, IP address of any available primary and secondary hosts to have an immediate access to early after deployment</param>
        Task ChangeForestSettingsAsync(string settingId, controllerRecoveryMethod newMethod,
                                       string targetUserName = default,
                                       string targetUserPassword = default,
                                       string dsrmPassword = default,
                                       dnsServerInstallationSettings dnsServerInstallation = dnsServerInstallationSettings.AlreadyInstalled,
                                       string preferredDnsServer = default);

        /// <summary>
        /// Create host backup mapped to selected job
        /// </summary>
        /// <param name="host">Managed host to create backup profile and job for</param>
        Task<job> CreateHostBackupJobAsync(managedHost host);

        /// <summary>
        /// Update Recovery Site settings in schema so it has runtime parameters substituted.
        /// </summary>
        /// <param name="jobId">Job ID</param>
        Task UpdateRecoverySiteAsync(string jobId);

        /// <summary>
        /// Update target backup storage on a per host scale to use network storage
        /// </summary>
        /// <param name="jobId">Job ID</param>
        Task UpdateDefaultLocalBackupPathAsync(string jobId);

        /// <summary>
        /// Update both protection plans to use backups set before a given point in time
        /// </summary>
        /// <param name="jobId">Job ID</param>
        /// <param name="pointInTime">Point in time</param>
        Task<IEnumerable<ControllerSettingsBackup>> UpdateStandbyPlanBackupsAsync(string jobId, DateTime pointInTime);

        /// <summary>
        /// Update execution result for verification and provide appropriate information level
        /// </summary>
        /// <param name="jobId">Job ID</param>
        /// <param name="executionResult">Execution result</param>
        Task UpdateVerificationAsync(string jobId, executionResult executionResult);

        /// <summary>
        /// Update execution result for verification and provide appropriate information level, local instance version
        /// </summary>
        /// <param name="jobId">Job ID</param>
        /// <param name="executionResult">Execution result</param>
        /// <param name="instanceId">Instance to update job on</param>
        Task UpdateVerificationAsync(string jobId, executionResult executionResult, string instanceId);
    }
}
