/*
 * Builds job templates for domain controller backup, controller recovery and forest recovery,
 * fills each with an ordered list of action configs, and saves them through the job services. It
 * produces two kinds of job. User-facing jobs (master backup, master recovery, forest, standby
 * forest and per-host backup) are saved with CreateJobAsync. Executor system jobs are saved with
 * CreateSystemJobAsync. The master backup job embeds a link to the backup executor, and
 * CreateRestoreSystemJobAsync picks a restore executor by recovery method. InitSystemJobsAsync
 * refreshes every executor template with forced updates, while the on-demand paths pass update as
 * false. The only state shared between calls is the injected services and one schedule object
 * reused by every master backup job.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ForestRecovery
{
    /// <summary>
    /// Implements IForestJobsTemplates without keeping any per-call state. Each method builds a new
    /// template object, so generated passphrases, DSRM passwords and verification record ids are
    /// produced again on every call. The one exception is backupSchedule, which is built once and
    /// shared.
    /// </summary>
    public class ForestJobsTemplates : IForestJobsTemplates
    {
        /// <summary>
        /// Gets one Info line just before each user-facing job is saved, and a Warn with the
        /// exception when a guarded creation fails. Executor system jobs are saved without any
        /// logging in this class.
        /// </summary>
        private readonly ILog logger;
        /// <summary>
        /// Used only by CreateHostBackupJobAsync, which searches the jobs collection for a per-host
        /// backup job of the same name before it builds a new one.
        /// </summary>
        private readonly IRequestService requestService;
        /// <summary>
        /// GenerateDefault is called once per saved job, when the template is built. It supplies
        /// the master backup passphrase and the DSRM password for both forest job kinds.
        /// </summary>
        private readonly IPasswordGenerator passwordGenerator;
        /// <summary>
        /// Saves user-facing jobs through CreateJobAsync and executor templates through
        /// CreateOrUpdateSystemJobAsync. Every method here that persists anything goes through this
        /// service.
        /// </summary>
        private readonly IJobServices jobServices;
        /// <summary>
        /// Daily schedule with period 1, starting at 03:00:00.000; the TimeOfDay arguments are
        /// hours, minutes, seconds and milliseconds. One instance exists per ForestJobsTemplates
        /// and is assigned by reference to every master backup template this object builds.
        /// Changing its properties would therefore change the schedule seen by any template that
        /// still holds it.
        /// </summary>
        private readonly schedule backupSchedule = new dailySchedule
        {
            period = 1,
            startTime = new TimeOfDay(3, 0, 0, 0)
        };

        /// <summary>
        /// Stores the four dependencies as given, with no null checks. A null service only fails
        /// when a method that uses it runs. For example, a null requestService goes unnoticed until
        /// CreateHostBackupJobAsync is called.
        /// </summary>
        public ForestJobsTemplates(ILog logger,
            IRequestService requestService,
            IPasswordGenerator passwordGenerator,
            IJobServices jobServices)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.passwordGenerator = passwordGenerator;
            this.jobServices = jobServices;
        }

        /// <summary>
        /// Builds and saves the master domain controller backup job. It first makes sure the
        /// single-controller backup executor exists, then wraps a link to it in one
        /// controllersBackupActionConfig. The job runs on the shared daily schedule and has
        /// encryption turned on. Returns the job object handed back by the job services.
        /// </summary>
        public async Task<domainControllersBackupJob> CreateMasterBackupJobAsync(string jobName)
        {
            // The try covers executor creation as well as master creation. A failure in either
            // step is logged once as a warning, and the bare throw rethrows it with its original
            // stack.
            try
            {
                // Only a null name is replaced by the default message. An empty or whitespace name
                // is kept as it is.
                jobName ??= Messages.Forest_DefaultMasterBackupJob;
                // Must run before the master template is built, because the master's single action
                // needs a link to this executor. The default update value of false sends
                // VersionCheck to CreateOrUpdateSystemJobAsync rather than Always.
                var backupTemplate = await CreateBackupExecutorJobAsync();
                // A new Guid is taken for lastVerificationRecordId on every call, so two master
                // jobs never share one. The passphrase also comes from a fresh GenerateDefault
                // call, and it is stored next to encrypt set to true.
                var jobTemplate = new domainControllersBackupJob
                {
                    configured = true,
                    templateId = "6E13CC10-9861-48E6-B827-05A896C62C20",
                    lastVerificationRecordId = Guid.NewGuid().ToString(),
                    name = jobName,
                    schedule = backupSchedule,
                    passphrase = passwordGenerator.GenerateDefault(),
                    encrypt = true,
                    version = 1,
                    actions = new actionConfig[]
                    {
                        new controllersBackupActionConfig
                        {
                            // Up to 5 controller backups may run in parallel, as set by
                            // parallelismDegree. The executor link uses ?.ToSoftLink(), so a null
                            // executor result gives a null link instead of an exception. The agent
                            // is set to reinstall, backup retention is on, and the action is both
                            // critical and mandatory.
                            name = Messages.Forest_MasterBackupActionName,
                            parallelismDegree = 5,
                            executionHistoryItemName = Messages.Forest_ControllerBackupInstanceName,
                            singleControllerBackupJob = backupTemplate?.ToSoftLink(),
                            agentDeploymentSetting = agentDeploymenOption.reinstallation,
                            performBackupRetention = true,
                            disabled = false,
                            critical = true,
                            version = 0,
                            mandatory = true
                        }
                    }
                };
                // GetName is read from the local template before saving. The logged name is
                // therefore the one built here, not whatever the service may return.
                logger.Info($"Creating a master DC backup job: {jobTemplate.GetName()}");
                // The returned object replaces the local template. The caller gets the service's
                // result rather than the instance built above.
                jobTemplate = await jobServices.CreateJobAsync<domainControllersBackupJob>(jobTemplate, true);

                return jobTemplate;
            }
            catch (Exception ex)
            {
                // Logs the exception as a warning and rethrows it unchanged, so the caller still
                // sees the original failure.
                logger.Warn($"Failed to create a DC backup job.", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds and saves the master domain controller recovery job, with one
        /// controllersRecoveryActionConfig. It takes no name parameter, so every call uses the
        /// default message name. Unlike the master backup job, it does not link to any executor
        /// job.
        /// </summary>
        public async Task<job> CreateMasterControllerRecoveryJobAsync()
        {
            try
            {
                // The name is always the default. Callers that need a different name must rename
                // the returned job.
                var jobName = Messages.Forest_DefaultMasterRecoveryJob;
                // Has no schedule, passphrase or lastVerificationRecordId, unlike the master
                // backup template. backupIntegrityCheck is set to true, and the template version
                // is 1.
                var jobTemplate = new domainControllersRecoveryJob
                {
                    configured = true,
                    templateId = "9E0E16DA-C98F-43F3-A4B7-B160E69F3FCE",
                    name = jobName,
                    backupIntegrityCheck = true,
                    version = 1,
                    actions = new actionConfig[]
                    {
                        new controllersRecoveryActionConfig
                        {
                            // The single recovery action reinstalls the agent. It is critical and
                            // mandatory and starts enabled.
                            name = Messages.Forest_CollectionRecoveryActionName,
                            executionHistoryItemName = Messages.Forest_ControllerRestoreInstanceName,
                            agentDeploymentSetting = agentDeploymenOption.reinstallation,
                            disabled = false,
                            critical = true,
                            version = 0,
                            mandatory = true
                        }
                    }
                };
                logger.Info($"Creating a master DC recovery job: {jobTemplate.GetName()}");
                // Saved through CreateJobAsync with the same second argument as the backup path.
                // The result replaces the local template before it is returned.
                jobTemplate = await jobServices.CreateJobAsync<domainControllersRecoveryJob>(jobTemplate, true);
                return jobTemplate;
            }
            catch (Exception ex)
            {
                // Logs the exception as a warning and rethrows it unchanged, keeping the original
                // stack trace.
                logger.Warn($"Failed to create a DC backup job.", ex);
                throw;
            }
        }

        /// <summary>
        /// Maps a controllerRecoveryMethod to the executor template for that kind of restore, and
        /// returns that method's task directly without awaiting. Each branch uses the default
        /// update value of false, so these calls pass VersionCheck rather than forcing an update.
        /// </summary>
        public Task<job> CreateRestoreSystemJobAsync(controllerRecoveryMethod method)
        {
            switch (method)
            {
                case controllerRecoveryMethod.restoreFromBackup:
                    return CreateRestoreExecutorJobAsync();
                case controllerRecoveryMethod.restoreToCleanOS:
                    return CreateAlternateRestoreExecutorJobAsync();
                case controllerRecoveryMethod.promoteADFromBackup:
                    return CreateMediaInstallADExecutorJobAsync();
                case controllerRecoveryMethod.promoteAD:
                    return CreateInstallADExecutorJobAsync();
                case controllerRecoveryMethod.depromoteAD:
                    return CreateUninstallADExecutorJobAsync();
                case controllerRecoveryMethod.repromoteAD:
                    return CreateReinstallADExecutorJobAsync();
                default:
                    // Any other enum value, including one cast from an out-of-range integer,
                    // returns an already completed task that holds null. No job service call is
                    // made, so callers must check the result for null.
                    return Task.FromResult((job)null);
            }
        }

        /// <summary>
        /// Builds and saves a forest recovery job for the given forest. It has two actions: the
        /// main recovery plan action and a health check that starts disabled. There is no
        /// try/catch, so failures reach the caller without a warning being logged here.
        /// </summary>
        public async Task<forestRecoveryJob> CreateForestJobAsync(string forestName)
        {
            // Rejects null and empty names before anything else runs, so no password is generated
            // and nothing is saved. A whitespace-only name passes this check.
            if (string.IsNullOrEmpty(forestName)) throw new NotFoundException(Errors.Forest_UnableDetermineForestName);
            // The forest name fills the format placeholder in the default message. For example,
            // "forestA" produces that message with "forestA" put into its slot.
            var jobName = string.Format(Messages.Forest_DefaultForestRecoveryJob, forestName);
            // A new DSRM password and a new verification record Guid are made for each call. The
            // template version is 2, and the backup integrity check is on.
            var jobTemplate = new forestRecoveryJob
            {
                configured = true,
                forestName = forestName,
                dSRMPassword = this.passwordGenerator.GenerateDefault(),
                templateId = "B50FF375-FE02-4777-87A5-E9C80D517B02",
                lastVerificationRecordId = Guid.NewGuid().ToString(),
                name = jobName,
                backupIntegrityCheck = true,
                version = 2,
                actions = new actionConfig[]
                {
                    new forestRecoveryActionConfig
                    {
                        // The recovery plan action leaves NetBIOS and LLMNR enabled and lets DNS
                        // forwarders be chosen automatically. It is critical and mandatory. The
                        // health check action after it is neither critical nor mandatory and is
                        // created disabled.
                        name = string.Format(Messages.Forest_PlanRecoveryActionName, forestName),
                        executionHistoryItemName = Messages.Forest_ControllerRestoreInstanceName,
                        agentDeploymentSetting = agentDeploymenOption.reinstallation,
                        disabled = false,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        disableNetBIOSProtocol = false,
                        disableLLMNRProtocol = false,
                        selectDnsForwardersAutomatically = true
                    },
                    new forestHealthCheckActionConfig
                    {
                        name = string.Format(Messages.Forest_CheckForestHealthActionName, forestName),
                        critical = false,
                        mandatory = false,
                        disabled = true,
                        version = 2
                    }
                }
            };
            logger.Info($"Creating a forest recovery job: {jobTemplate.GetName()}");
            // The saved job replaces the local template and is returned as-is.
            jobTemplate = await jobServices.CreateJobAsync<forestRecoveryJob>(jobTemplate, true);
            return jobTemplate;
        }

        /// <summary>
        /// Builds and saves a standby forest recovery job. It chains six actions: prepare the
        /// standby forest, deploy to Azure, run the recovery plan, check health, shut down the
        /// recovery site, and complete. As with CreateForestJobAsync, there is no try/catch, so
        /// exceptions propagate without being logged here.
        /// </summary>
        public async Task<standbyForestRecoveryJob> CreateStandbyForestJobAsync(string forestName)
        {
            // Same guard as the forest job: a null or empty name throws NotFoundException before
            // any password is generated or job is saved.
            if (string.IsNullOrEmpty(forestName)) throw new NotFoundException(Errors.Forest_UnableDetermineForestName);
            var jobName = string.Format(Messages.Forest_DefaultStandbyForestRecoveryJob, forestName);
            // Besides the forest job's fields, it sets backupValidity to 5, maxSiteCount to 2 and
            // failedSiteAction to keepRunning. The template version is 4.
            var jobTemplate = new standbyForestRecoveryJob
            {
                configured = true,
                forestName = forestName,
                dSRMPassword = this.passwordGenerator.GenerateDefault(),
                templateId = "E9E305C0-E4F0-4730-AB2B-DF8150F361EE",
                lastVerificationRecordId = Guid.NewGuid().ToString(),
                name = jobName,
                backupValidity = 5,
                maxSiteCount = 2,
                failedSiteAction = failedSiteAction.keepRunning,
                backupIntegrityCheck = true,
                version = 4,
                actions = new actionConfig[]
                {
                    new prepareStandbyForestActionConfig
                    {
                        // The first three actions are critical and mandatory. The health check
                        // starts disabled and is not critical. Site shutdown is not critical. The
                        // completion action is mandatory but not critical and sets continueOnError
                        // to true.
                        name = Messages.Forest_PrepareStandbyForestActionName,
                        critical = true,
                        mandatory = true,
                        version = 0
                    },
                    new azureDeploymentActionConfig
                    {
                        name = Messages.JobAction_DeployToAzure,
                        critical = true,
                        mandatory = true,
                        version = 0,
                    },
                    new standbyForestRecoveryActionConfig
                    {
                        name = string.Format(Messages.Forest_PlanRecoveryActionName, forestName),
                        executionHistoryItemName = Messages.Forest_ControllerRestoreInstanceName,
                        agentDeploymentSetting = agentDeploymenOption.reinstallation,
                        critical = true,
                        mandatory = true,
                        disableNetBIOSProtocol = false,
                        disableLLMNRProtocol = false,
                        selectDnsForwardersAutomatically = true
                    },
                    new forestHealthCheckActionConfig
                    {
                        name = string.Format(Messages.Forest_CheckForestHealthActionName, forestName),
                        critical = false,
                        disabled = true,
                        version = 1
                    },
                    new recoverySiteShutdownActionConfig
                    {
                        name = Messages.Forest_StanbySiteShutdownActionName,
                        critical = false
                    },
                    new standbyForestRecoveryCompletionActionConfig
                    {
                        name = Messages.Forest_StanbyForestRecoverCompletionActionName,
                        mandatory = true,
                        critical = false,
                        continueOnError = true
                    }
                }
            };
            logger.Info($"Creating a standby forest recovery job: {jobTemplate.GetName()}");
            // The result returned by the job services replaces the local template and goes back to
            // the caller.
            jobTemplate = await jobServices.CreateJobAsync<standbyForestRecoveryJob>(jobTemplate, true);
            return jobTemplate;
        }

        /// <summary>
        /// Builds the single-controller backup executor template that the master backup job links
        /// to. Unlike the user-facing jobs, it leaves configured unset and carries no host or
        /// storage settings.
        /// </summary>
        private Task<job> CreateBackupExecutorJobAsync(bool update = false)
        {
            var jobTemplate = new singleDomainControllerBackupJob()
            {
                templateId = "471354D7-0069-47E7-A414-5ED252766820",
                name = Messages.Forest_DefaultSingleHostBackupJob,
                version = 5,
                actions = new actionConfig[]
                {
                    new agentDeploymentActionConfig
                    {
                        // Lists five actions: deploy the agent, connect storage, run the system
                        // backup, upload the backup, and apply local retention. The first three
                        // are critical. Upload and retention are mandatory but not critical.
                        name = Messages.Forest_InstallAgentActionName,
                        forceInstallation = false,
                        disabled = false,
                        critical = true,
                        mandatory = true,
                        version = 0
                    },
                    new accessStoragesActionConfig
                    {
                        name = Messages.Forest_ConnectStorageActionName,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new systemBackupActionConfig
                    {
                        name = Messages.Forest_SystemBackupActionName,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new uploadBackupActionConfig
                    {
                        name = Messages.Forest_UploadBackupActionName,
                        mandatory = true,
                        critical = false,
                        version = 0
                    },
                    new localStorageRetentionActionConfig
                    {
                        name = Messages.Forest_LocalRetentionAction,
                        mandatory = true,
                        critical = false,
                        version = 0
                    }
                }
            };
            // Passes assignRules as false. The update flag picks between forced and
            // version-checked saving inside CreateSystemJobAsync.
            return CreateSystemJobAsync(jobTemplate, update, false);
        }

        /// <summary>
        /// Builds the in-place restore-from-backup executor, template version 5, returned when the
        /// method is restoreFromBackup. Every action is mandatory and critical.
        /// </summary>
        private Task<job> CreateRestoreExecutorJobAsync(bool update = false)
        {
            var jobTemplate = new singleDomainControllerRestoreJob()
            {
                templateId = "43EBB2B7-DAB5-4B8C-91B4-8C0643C1CEDF",
                name = Messages.Forest_RestoreFromBackupExecutorName,
                version = 5,
                actions = new actionConfig[]
                {
                    new agentDeploymentActionConfig
                    {
                        // Listed order: deploy the agent, disable Windows Update, connect to the
                        // backup, download it, ensure BitLocker, read controller settings, restore
                        // in place, then authoritative AD and SYSVOL steps and completion. After
                        // that come isolation on, network adapter, file replication start, AD
                        // start and wait, RID pool raise and isolation off. Windows Update is
                        // turned back on, and post-restore runs last.
                        name = Messages.Forest_InstallAgentActionName,
                        forceInstallation = false,
                        disabled = false,
                        critical = true,
                        version = 0,
                        mandatory = true
                    },
                    new configureWindowsUpdateActionConfig()
                    {
                        name = Messages.Forest_ConfigureWindowsUpdateAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation,
                        windowsUpdateState = windowsUpdateState.disable
                    },
                    new accessBackupActionConfig
                    {
                        name = Messages.Forest_ConnectStorageActionName,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new backupDownloadActionConfig
                    {
                        name = Messages.Forest_DownloadBackupActionName,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new ensureBitLockerActionConfig
                    {
                        name = Messages.Forest_EnsureBitLockerActionName,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        install = true,
                        reboot = true
                    },
                    new backupInfoActionConfig
                    {
                        name = Messages.Forest_RestrieveControllerSettingsActionName,
                        mandatory = true,
                        critical = true,
                        version = 1
                    },
                    new inPlaceRestoreActionConfig
                    {
                        name = Messages.Forest_RestoreFromBackupAction,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new authoritativeRestoreActionConfig
                    {
                        name = Messages.Forest_AuthRestoreAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        disabled = false,
                        completeAuthoritativeRestore = null
                    },
                    new authoritativeSysvolRestoreActionConfig
                    {
                        name = Messages.Forest_AuthSysvolRestoreAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        disabled = false,
                        makeAuthoritative = false
                    },
                    new completeRestoreActionConfig
                    {
                        name = Messages.Forest_CompleteRestoreAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        disabled = false
                    },
                    new enableIsolationActionConfig
                    {
                        name = Messages.Forest_IsolationAction,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new networkAdapterActionConfig
                    {
                        name = Messages.Forest_NetworkAdapterAction,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new startReplicationServiceActionConfig
                    {
                        name = Messages.Forest_FileReplicationStartAction,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new startActiveDirectoryActionConfig
                    {
                        name = Messages.Forest_StartADAction,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new waitActiveDirectoryActionConfig
                    {
                        name = Messages.Forest_WaitForADAction,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new raiseRidPoolActionConfig
                    {
                        name = Messages.Forest_RaiseRidPoolAction,
                        ridIncrementValue = null,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new disableIsolationActionConfig
                    {
                        name = Messages.Forest_StopIsolationAction,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new configureWindowsUpdateActionConfig()
                    {
                        name = Messages.Forest_ConfigureWindowsUpdateAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation,
                        windowsUpdateState = windowsUpdateState.enable
                    },
                    new postRestoreActionConfig
                    {
                        name = Messages.Forest_PostRestoreAction,
                        mandatory = true,
                        critical = true,
                        version = 0
                    }
                }
            };

            // The update argument is passed through unchanged, and no default rules are assigned.
            return CreateSystemJobAsync(jobTemplate, update, false);
        }

        /// <summary>
        /// Builds the executor for promoting a controller from backup media, template version 11,
        /// used for promoteADFromBackup. Most actions carry a recoveryStage tag, moving from
        /// restorePreparation through installation to restore and finalization.
        /// </summary>
        private Task<job> CreateMediaInstallADExecutorJobAsync(bool update = false)
        {
            var jobTemplate = new singleDomainControllerRestoreJob
            {
                version = 11,
                templateId = "8327D550-CCDE-4D13-89DB-72D440975C5C",
                name = Messages.Forest_ADMediaInstallationExecutorJob,
                actions = new actionConfig[]
                {
                    new hostDiscoveryActionConfig
                    {
                        // In restorePreparation, it finds the host, deploys the agent, replicates
                        // backups while skipping cloud ones, connects to and downloads the backup,
                        // reads settings and disables Windows Update. In installation, it renames
                        // the computer, installs the AD DS feature, reboots, and waits for the
                        // availability stage of other controllers. It then sets up the network,
                        // connects storage again, promotes the controller, sets DNS forwarders,
                        // reboots and sets up DNS delegation. Agent configuration, post-restore
                        // and re-enabling Windows Update follow.
                        name = Messages.Forest_HostDiscoveryActionName,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new agentDeploymentActionConfig()
                    {
                        name = Messages.Forest_InstallAgentActionName,
                        forceInstallation = false,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new backupReplicationActionConfig()
                    {
                        name = Messages.Forest_ReplicateBackupActionName,
                        skipCloudBackups = true,
                        disabled = false,
                        critical = true,
                        version = 1,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                   new accessBackupActionConfig
                    {
                        name = Messages.Forest_ConnectStorageActionName,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new backupDownloadActionConfig
                    {
                        name = Messages.Forest_DownloadBackupActionName,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                   new ensureBitLockerActionConfig
                    {
                        name = Messages.Forest_EnsureBitLockerActionName,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        install = true,
                        reboot = true
                    },
                     new backupInfoActionConfig
                    {
                        name = Messages.Forest_RestrieveControllerSettingsActionName,
                        mandatory = true,
                        critical = true,
                        version = 1,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                     new configureWindowsUpdateActionConfig()
                    {
                        name = Messages.Forest_ConfigureWindowsUpdateAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation,
                        windowsUpdateState = windowsUpdateState.disable
                    },
                    new renameComputerActionConfig()
                    {
                        name = Messages.Forest_RenameComputerActionName,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.installation
                    },
                    new installADDSFeatureActionConfig()
                    {
                        name = Messages.Forest_InstallADDSFeatureAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.installation
                    },
                    new rebootActionConfig()
                    {
                        name = Messages.Forest_RebootComputerActionName,
                        waitForCompletion = true,
                        critical = true,
                        version = 0,
                        disabled = false,
                        mandatory = true,
                        recoveryStage = recoveryStage.installation
                    },
                    new waitRecoveryStageActionConfig()
                    {
                        name = Messages.Forest_WaitForReplicaControllers,
                        awaitedStage = recoveryStage.availability,
                        recoveryStage = recoveryStage.installation,
                        critical = true,
                        version = 0,
                        mandatory = true
                    },
                    new networkAdapterActionConfig()
                    {
                        name = Messages.Forest_NetworkAdapterAction,
                        dnsClientServerAddresses = null,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.installation
                    },
                    new accessBackupActionConfig
                    {
                        name = Messages.Forest_ConnectStorageActionName,
                        backupSet = null,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.installation
                    },
                    new promoteControllerActionConfig()
                    {
                        name = Messages.Forest_PromoteControllerActionName,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.installation
                    },
                    new dnsForwardersActionConfig()
                    {
                        name = Messages.Forest_DnsForwardersAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.installation
                    },
                    new rebootActionConfig()
                    {
                        name = Messages.Forest_RebootComputerActionName,
                        waitForCompletion = true,
                        critical = true,
                        version = 0,
                        disabled = false,
                        mandatory = true,
                        recoveryStage = recoveryStage.installation
                    },
                    new dnsDelegationActionConfig()
                    {
                        name = Messages.Forest_DnsDelegationAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.installation
                    },
                    new updateHostActionConfig()
                    {
                        name = Messages.Forest_ConfigureAgentActionName,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.restore
                    },
                    new postRestoreActionConfig
                    {
                        name = Messages.Forest_PostRestoreAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.finalization
                    },
                     new configureWindowsUpdateActionConfig()
                    {
                        name = Messages.Forest_ConfigureWindowsUpdateAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.finalization,
                        windowsUpdateState = windowsUpdateState.enable
                    }
                }
            };

            // Saved with assignRules false. update is true only when called from
            // InitSystemJobsAsync.
            return CreateSystemJobAsync(jobTemplate, update, false);
        }

        /// <summary>
        /// Builds the executor for promoting a controller without backup media, template version 3,
        /// used for promoteAD. It has fewer stage tags than the media variant. Promotion, the
        /// second reboot and post-restore carry none.
        /// </summary>
        private Task<job> CreateInstallADExecutorJobAsync(bool update = false)
        {
            var jobTemplate = new singleDomainControllerRestoreJob
            {
                version = 3,
                templateId = "843B6140-45A8-4C8A-B157-F0D70C0E3CF8",
                name = Messages.Forest_ADInstallationExecutorJob,
                actions = new actionConfig[]
                {
                    new hostDiscoveryActionConfig
                    {
                        // Listed order: find the host, deploy the agent, rename the computer, set
                        // up the network adapter, disable Windows Update, install the AD DS
                        // feature, reboot, promote, reboot again, run post-restore, and finally
                        // re-enable Windows Update in finalization.
                        name = Messages.Forest_HostDiscoveryActionName,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new agentDeploymentActionConfig()
                    {
                        name = Messages.Forest_InstallAgentActionName,
                        forceInstallation = false,
                        critical = true,
                        version = 0,
                        mandatory = true
                    },
                    new renameComputerActionConfig()
                    {
                        name = Messages.Forest_RenameComputerActionName,
                        critical=true,
                        version=0,
                        mandatory=true
                    },
                    new networkAdapterActionConfig()
                    {
                        name = Messages.Forest_NetworkAdapterAction,
                        critical = true,
                        version = 0,
                        mandatory = true
                    },
                    new configureWindowsUpdateActionConfig()
                    {
                        name = Messages.Forest_ConfigureWindowsUpdateAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation,
                        windowsUpdateState = windowsUpdateState.disable
                    },
                    new installADDSFeatureActionConfig()
                    {
                        name = Messages.Forest_InstallADDSFeatureAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.installation
                    },
                    new rebootActionConfig()
                    {
                        name = Messages.Forest_RebootComputerActionName,
                        waitForCompletion = true,
                        critical = true,
                        version = 0,
                        disabled = false,
                        mandatory = true,
                        recoveryStage = recoveryStage.installation
                    },
                    new promoteControllerActionConfig()
                    {
                        name = Messages.Forest_PromoteControllerActionName,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new rebootActionConfig()
                    {
                        name = Messages.Forest_RebootComputerActionName,
                        waitForCompletion = true,
                        critical = true,
                        version = 0,
                        disabled = false,
                        mandatory = true
                    },
                    new postRestoreActionConfig
                    {
                        name = Messages.Forest_PostRestoreAction,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new configureWindowsUpdateActionConfig()
                    {
                        name = Messages.Forest_ConfigureWindowsUpdateAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.finalization,
                        windowsUpdateState = windowsUpdateState.enable
                    }
                }
            };

            // Passes update through and assigns no default rules.
            return CreateSystemJobAsync(jobTemplate, update, false);
        }
        /// <summary>
        /// Builds the executor that demotes a controller and then promotes it again, template
        /// version 1, used for repromoteAD.
        /// </summary>
        private Task<job> CreateReinstallADExecutorJobAsync(bool update = false)
        {
            var jobTemplate = new singleDomainControllerRestoreJob
            {
                templateId = "1A5B2935-92D4-473B-BA26-9083A7029B5F",
                name = Messages.Forest_ADReinstallationExecutorJob,
                version = 1,
                actions = new actionConfig[]
                {
                    new hostDiscoveryActionConfig
                    {
                        // Listed order: find the host, deploy the agent, demote, reboot, unjoin
                        // the domain, rename the computer, set up the network, reboot, promote,
                        // reboot, post-restore. The unjoin and rename actions are mandatory but
                        // not critical. Rename leaves computerName null. The last reboot sets no
                        // mandatory flag.
                        name = Messages.Forest_HostDiscoveryActionName,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new agentDeploymentActionConfig()
                    {
                        name = Messages.Forest_InstallAgentActionName,
                        forceInstallation = false,
                        critical = true,
                        version = 0,
                        mandatory = true
                    },
                    new demoteControllerActionConfig()
                    {
                        name = Messages.Forest_DemoteControllerActionName,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new rebootActionConfig()
                    {
                        name = Messages.Forest_RebootComputerActionName,
                        waitForCompletion = true,
                        critical = true,
                        version = 0,
                        disabled = false,
                        mandatory = true
                    },
                    new unjoinDomainActionConfig()
                    {
                        name = Messages.Forest_UnjoinDomainActionName,
                        critical = false,
                        mandatory = true,
                        version = 0
                    },
                    new renameComputerActionConfig()
                    {
                        name = Messages.Forest_RenameComputerActionName,
                        computerName = null,
                        critical=false,
                        mandatory=true,
                        version=0
                    },
                    new networkAdapterActionConfig()
                    {
                        name = Messages.Forest_NetworkAdapterAction,
                        critical=true,
                        version=0,
                        mandatory=true
                    },
                    new rebootActionConfig()
                    {
                        name = Messages.Forest_RebootComputerActionName,
                        waitForCompletion = true,
                        critical = true,
                        version = 0,
                        disabled = false,
                        mandatory = true,
                    },
                    new promoteControllerActionConfig()
                    {
                        name = Messages.Forest_PromoteControllerActionName,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new rebootActionConfig()
                    {
                        name = Messages.Forest_RebootComputerActionName,
                        waitForCompletion = true,
                        critical = true,
                        version = 0,
                        disabled = false
                    },
                    new postRestoreActionConfig()
                    {
                        name = Messages.Forest_PostRestoreAction,
                        mandatory = true,
                        critical = true,
                        version = 0
                    }
                }
            };

            // Passes update through, with assignRules false.
            return CreateSystemJobAsync(jobTemplate, update, false);
        }

        /// <summary>
        /// Builds the executor that only demotes a controller, template version 1, used for
        /// depromoteAD. It is the shortest restore executor.
        /// </summary>
        private Task<job> CreateUninstallADExecutorJobAsync(bool update = false)
        {
            var jobTemplate = new singleDomainControllerRestoreJob
            {
                templateId = "A54CBB02-82CF-4798-B91A-20C44985DC5D",
                name = Messages.Forest_ADUninstallationExecutorJob,
                version = 1,
                actions = new actionConfig[]
                {
                    new hostDiscoveryActionConfig
                    {
                        // Listed order: find the host, deploy the agent, demote, reboot, run
                        // post-restore. The reboot sets waitForCompletion but leaves mandatory
                        // unset.
                        name = Messages.Forest_HostDiscoveryActionName,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new agentDeploymentActionConfig()
                    {
                        name = Messages.Forest_InstallAgentActionName,
                        forceInstallation = false,
                        critical = true,
                        version = 0,
                        mandatory = true
                    },
                    new demoteControllerActionConfig()
                    {
                        name = Messages.Forest_DemoteControllerActionName,
                        mandatory = true,
                        critical = true,
                        version = 0
                    },
                    new rebootActionConfig()
                    {
                        name = Messages.Forest_RebootComputerActionName,
                        waitForCompletion = true,
                        critical = true,
                        version = 0,
                        disabled = false
                    },
                    new postRestoreActionConfig()
                    {
                        name = Messages.Forest_PostRestoreAction,
                        mandatory = true,
                        critical = true,
                        version = 0
                    }
                }
            };

            // Passes update through, with assignRules false.
            return CreateSystemJobAsync(jobTemplate, update, false);
        }

        /// <summary>
        /// Builds the executor that restores a controller onto a clean OS, template version 21,
        /// used for restoreToCleanOS. It is the longest template, and its stage tags move from
        /// restorePreparation through restore, configuring and availability to finalization.
        /// </summary>
        private Task<job> CreateAlternateRestoreExecutorJobAsync(bool update = false)
        {
            var jobTemplate = new singleDomainControllerRestoreJob
            {
                version = 21,
                templateId = "2A776A32-3F85-425B-BF12-11CE947538F9",
                name = Messages.Forest_AlternateRestoreExecutorName,
                actions = new actionConfig[]
                {
                    new hostDiscoveryActionConfig
                    {
                        // Preparation matches the media variant up to installing the AD DS
                        // feature. The restore stage renames the host, disables NetBIOS and LLMNR,
                        // reboots, installs AD without DNS server, and reconnects storage. It then
                        // runs the alternate restore, turns isolation on, sets up the network,
                        // reboots, waits for AD, configures the agent and resets computer
                        // passwords. Configuring resets krbtgt, restarts and waits for AD,
                        // disables the global catalog, raises the RID pool, cleans metadata and
                        // DNS, seizes roles and resets trusts. An optional admin password reset
                        // ends configuring; its flags are not mandatory and not critical.
                        name = Messages.Forest_HostDiscoveryActionName,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new agentDeploymentActionConfig()
                    {
                        name = Messages.Forest_InstallAgentActionName,
                        forceInstallation = false,
                        disabled = false,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new backupReplicationActionConfig()
                    {
                        name = Messages.Forest_ReplicateBackupActionName,
                        skipCloudBackups = true,
                        disabled = false,
                        critical = true,
                        version = 1,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new accessBackupActionConfig
                    {
                        name = Messages.Forest_ConnectStorageActionName,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new backupDownloadActionConfig
                    {
                        name = Messages.Forest_DownloadBackupActionName,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new ensureBitLockerActionConfig
                    {
                        name = Messages.Forest_EnsureBitLockerActionName,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        install = true,
                        reboot = true
                    },
                    new backupInfoActionConfig
                    {
                        name = Messages.Forest_RestrieveControllerSettingsActionName,
                        mandatory = true,
                        critical = true,
                        version = 1,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new configureWindowsUpdateActionConfig()
                    {
                        name = Messages.Forest_ConfigureWindowsUpdateAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation,
                        windowsUpdateState = windowsUpdateState.disable
                    },
                     new installADDSFeatureActionConfig()
                    {
                        name = Messages.Forest_InstallADDSFeatureAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.restorePreparation
                    },
                    new renameComputerActionConfig()
                    {
                        name = Messages.Forest_RenameComputerActionName,
                        mandatory=true,
                        critical=true,
                        version=0,
                        recoveryStage = recoveryStage.restore
                    },
                    new configureNetBIOSActionConfig()
                    {
                        name = Messages.Forest_ConfigureNetBIOSActioName,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        stateNetBIOSProtocol = protocolState.disable,
                        stateLLMNRProtocol = protocolState.disable,
                        recoveryStage = recoveryStage.restore
                    },
                    new rebootActionConfig()
                    {
                        name = Messages.Forest_RebootComputerActionName,
                        waitForCompletion = true,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        disabled = false,
                        recoveryStage = recoveryStage.restore
                    },
                     new installActiveDirectoryActionConfig()
                    {
                        name = Messages.Forest_InstallADAction,
                        installDnsServer = false,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        disabled = false,
                        recoveryStage = recoveryStage.restore
                    },
                    new accessBackupActionConfig
                    {
                        name = Messages.Forest_ConnectStorageActionName,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.restore
                    },
                    new alternateRestoreActionConfig
                    {
                        name = Messages.Forest_RestoreAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        disabled = false,
                        recoveryStage = recoveryStage.restore
                    },
                     new enableIsolationActionConfig
                    {
                        name = Messages.Forest_IsolationAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.restore
                    },
                    new networkAdapterActionConfig()
                    {
                        name = Messages.Forest_NetworkAdapterAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.restore
                    },
                    new rebootActionConfig()
                    {
                        name = Messages.Forest_RebootAction,
                        waitForCompletion = true,
                        mandatory=true,
                        critical = true,
                        version = 0,
                        disabled = false,
                        recoveryStage = recoveryStage.restore
                    },
                    new waitActiveDirectoryActionConfig()
                    {
                        name = Messages.Forest_WaitForADAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.restore
                    },
                    new updateHostActionConfig()
                    {
                        name = Messages.Forest_ConfigureAgentActionName,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.restore
                    },
                    new resetComputerPasswordActionConfig()
                    {
                        name = Messages.Forest_ResetComputerPasswordAction,
                        localControllerPassword=null,
                        otherControllersPasswords= null,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.restore
                    },
                    new resetKrbtgtPasswordActionConfig()
                    {
                        name = Messages.Forest_ResetKrbtgtPasswordAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.configuring
                    },
                    new restartADServicesActionConfig()
                    {
                        name = Messages.Forest_RestartADAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.configuring
                    },
                    new waitActiveDirectoryActionConfig()
                    {
                        name = Messages.Forest_WaitForADAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.configuring
                    },
                    new disableGlobalCatalogActionConfig()
                    {
                        name = Messages.Forest_DisableGCAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.configuring,
                    },
                    new raiseRidPoolActionConfig
                    {
                        name = Messages.Forest_RaiseRidPoolAction,
                        ridIncrementValue = null,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.configuring,
                    },
                    new metadataCleanupActionConfig()
                    {
                        name = Messages.Forest_MetadataCleanupAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.configuring,
                    },
                    new dnsForwardersActionConfig()
                    {
                        name = Messages.Forest_DnsForwardersAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.configuring,
                    },
                    new dnsDelegationActionConfig()
                    {
                        name = Messages.Forest_DnsDelegationAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.configuring,
                    },
                    new dnsCleanupActionConfig()
                    {
                        name = Messages.Forest_DnsCleanupAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.configuring,
                    },
                    new seizeRolesActionConfig()
                    {
                        name = Messages.Forest_SeizeRolesActionName,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.configuring,
                    },
                    new resetDomainTrustActionConfig()
                    {
                        name = Messages.Forest_ResetTrustPasswordAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.configuring,
                    },
                    new resetAdminAccountPasswordActionConfig()
                    {
                        name = Messages.Forest_ResetAdminAccountPasswordAction,
                        mandatory = false,
                        critical = false,
                        version = 0,
                        recoveryStage = recoveryStage.configuring,
                    },
                    new disableIsolationActionConfig
                    {
                        name = Messages.Forest_StopIsolationAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.availability,
                    },
                    new enableGlobalCatalogActionConfig()
                    {
                        name = Messages.Forest_EnableGCAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.availability,
                    },
                    new postRestoreActionConfig()
                    {
                        name = Messages.Forest_PostRestoreAction,
                        mandatory = true,
                        critical = true,
                        version = 0,
                        recoveryStage = recoveryStage.finalization,
                    },
                     new configureWindowsUpdateActionConfig()
                    {
                        name = Messages.Forest_ConfigureWindowsUpdateAction,
                        critical = true,
                        version = 0,
                        mandatory = true,
                        recoveryStage = recoveryStage.finalization,
                        windowsUpdateState = windowsUpdateState.enable
                    },
                    new initialReplicationActionConfig()
                    {
                        name = Messages.Forest_InitialReplicationAction,
                        mandatory = true,
                        critical = true,
                        version = 1,
                        recoveryStage = recoveryStage.finalization,
                    }
                }
            };

            // Passes update through, with assignRules false.
            return CreateSystemJobAsync(jobTemplate, update, false);
        }

        /// <summary>
        /// Builds the Azure deployment executor with a single deploy action, typed as an
        /// azureDeploymentJob. It is public, unlike the other executor builders, and it sets
        /// neither a template version nor configured.
        /// </summary>
        public Task<job> CreateDeployToCloudExecutorJobAsync(bool update = false)
        {
            var jobTemplate = new azureDeploymentJob
            {
                templateId = "9fc75b72-8bd2-49e8-b8d6-5be74cb2ad17",
                name = Messages.Job_DeployToAzure,
                actions = new azureDeploymentActionConfig[]
                {
                    new azureDeploymentActionConfig
                    {
                        // The one action is critical and mandatory, version 0. It reuses the same
                        // message name as the deploy action in the standby forest job.
                        name = Messages.JobAction_DeployToAzure,
                        critical = true,
                        mandatory = true,
                        version = 0
                    }
                }
            };
            // This is the only caller in this class that passes assignRules as true, so only this
            // executor gets default rules assigned.
            return CreateSystemJobAsync(jobTemplate, update, true);
        }

        /// <summary>
        /// Shared entry point for every executor template in this class. When update is true it
        /// passes UpdateBehaviour.Always, and when false it passes VersionCheck. It always allows
        /// concurrent runs and sets disableJobActions. The task is returned without awaiting, so
        /// any exception surfaces to whoever awaits it.
        /// </summary>
        public Task<job> CreateSystemJobAsync(job jobTemplate, bool update, bool assignRules)
        {
            return jobServices.CreateOrUpdateSystemJobAsync(jobTemplate, update ? UpdateBehaviour.Always : UpdateBehaviour.VersionCheck,
                concurrentRunsAllowed: true, disableJobActions: true, assignDefaultRules: assignRules);
        }

        /// <summary>
        /// Returns the per-host backup job for a managed host, creating it only when no job of the
        /// same name and type exists. The five actions match the backup executor's, but each is
        /// bound to this host, and the storage and retention actions get the given storages.
        /// </summary>
        public async Task<job> CreateHostBackupJobAsync(managedHost host, softLink[] storages)
        {
            // The try covers the search as well as the creation. A query failure is therefore
            // logged with the same warning and rethrown.
            try
            {
                // Prefers objectName and falls back to name. When host is null, both are skipped
                // and hostName becomes null, so string.Format inserts an empty string.
                var hostName = host?.objectName ?? host?.name;
                // For example, host objectName "DC01" gives the default backup job message with
                // "DC01" in its placeholder. This name is both the search key and the name of the
                // new job.
                var jobName = string.Format(Messages.Forest_DefaultBackupJob, hostName);

                // Builds an OData filter on name and objectType. The job name is escaped with
                // UriHelper.EscapeValue before it is placed inside the quoted literal, so a name
                // with a quote does not break the expression. The type is fixed to
                // singleDomainControllerBackupJob.
                var filter = $"{nameof(job.name)} eq '{UriHelper.EscapeValue(jobName)}' and" +
                             $" {nameof(job.objectType)} eq 'cyverex.graph.singleDomainControllerBackupJob'";

                // Takes only the first match, so if several jobs share the name, only one is
                // returned.
                var existingJob = await requestService
                    .SearchFirstAsync<job>(GraphPath.Jobs, options: new[] { new FilterOption(filter) });

                // Returns the found job without comparing its actions, storages or version with
                // the template below. An existing job is never updated here.
                if (existingJob != null)
                    return existingJob;

                // Uses the same templateId as the backup executor but with version 4. It sets
                // configured, and it has no schedule.
                var jobTemplate = new singleDomainControllerBackupJob
                {
                    configured = true,
                    templateId = "471354D7-0069-47E7-A414-5ED252766820",
                    name = jobName,
                    version = 4,
                    actions = new actionConfig[]
                    {
                        new agentDeploymentActionConfig
                        {
                            // Each action gets its own ?.ToSoftLink() result for the host, which
                            // is null when host is null. The same storages array reference goes to
                            // both the storage access action and the retention action. Local
                            // retention here is neither mandatory nor critical.
                            name = string.Format(Messages.Job_DeployAgentAction, hostName),
                            managedHost = host?.ToSoftLink(),
                            forceInstallation = false,
                            disabled = false,
                            critical = true,
                            version = 0
                        },
                        new accessStoragesActionConfig
                        {
                            name = Messages.Forest_ConnectStorageActionName,
                            managedHost = host?.ToSoftLink(),
                            storages = storages,
                            mandatory = true,
                            critical = true,
                            version = 0
                        },
                        new systemBackupActionConfig
                        {
                            name = Messages.Forest_SystemBackupActionName,
                            managedHost = host?.ToSoftLink(),
                            mandatory = true,
                            critical = true,
                            version = 0
                        },
                        new uploadBackupActionConfig
                        {
                            name = Messages.Forest_UploadBackupActionName,
                            managedHost = host?.ToSoftLink(),
                            mandatory = true,
                            critical = false,
                            version = 0
                        },
                        new localStorageRetentionActionConfig
                        {
                            name = Messages.Forest_LocalRetentionAction,
                            managedHost = host?.ToSoftLink(),
                            storages = storages,
                            mandatory = false,
                            critical = false,
                            version = 0
                        }
                    }
                };
                logger.Info($"Creating a DC backup job: {jobTemplate.GetName()}");
                // Calls the non-generic CreateJobAsync with the same second argument as the other
                // user-facing paths. The returned job replaces the local template.
                jobTemplate = await jobServices.CreateJobAsync(jobTemplate, true);

                return jobTemplate;
            }
            catch (Exception ex)
            {
                // Logs the exception as a warning and rethrows it, keeping the original stack.
                logger.Warn($"Failed to create a DC backup job.", ex);
                throw;
            }
        }

        /// <summary>
        /// Saves all eight executor templates with update set to true, so each goes through
        /// UpdateBehaviour.Always instead of the version check.
        /// </summary>
        public async Task InitSystemJobsAsync()
        {
            // Runs strictly in sequence. If any call throws, the remaining templates are not
            // processed, and there is no catch here to log or continue.
            await CreateBackupExecutorJobAsync(true);
            await CreateRestoreExecutorJobAsync(true);
            await CreateAlternateRestoreExecutorJobAsync(true);
            await CreateMediaInstallADExecutorJobAsync(true);
            await CreateInstallADExecutorJobAsync(true);
            await CreateUninstallADExecutorJobAsync(true);
            await CreateReinstallADExecutorJobAsync(true);
            // The cloud deployment executor comes last. It is the only one here that also assigns
            // default rules.
            await CreateDeployToCloudExecutorJobAsync(true);
        }
    }
}
