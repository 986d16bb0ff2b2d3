/*
 * Prepares a recovery workflow step that rebuilds a domain controller from a backup set. InitAsync
 * first runs the base initialization, then loads the backup linked to the target's restore
 * settings, fills the access, download and replication action parameters from it, and finally
 * stores it on Target.Backup. GetStorageToReplicateAsync decides whether the backup must first be
 * copied to storage in the recovery site. The decision uses whether the backup is in cloud
 * storage, the S3 region, the site type and whether recovery VMs may get public IPs. When no
 * storage comes back, the replication action is disabled. A missing backup stops initialization
 * with NotFoundException.
 */
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using log4net;
using System.Linq.Expressions;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class MediaWorkflowItem<T> : RecoveryWorkflowItem<T>
        where T : restoreFromBackupFRDCSettings
    {
        private readonly IBackupStorageService backupStorageService;
        public MediaWorkflowItem(T controllerSettings, ILog logger, ISchema schema, RecoveryWorkflow workflow, IRequestService requestService, persistentDomainController controller, IBackupStorageService backupStorageService, IHostDiscoveryService hostDiscoveryService, IPropertyValidator propertyValidator, IMessagesService messagesHelper, IJobContextService jobContextService)
            : base(controllerSettings, logger, schema, workflow, requestService, controller, hostDiscoveryService, propertyValidator, messagesHelper, jobContextService)
        {
            this.backupStorageService = backupStorageService;
        }
        public override async Task InitAsync()
        {
            await base.InitAsync();
            var ds = Target.RestoreSettings;
            // GetBackupAsync throws instead of returning null, so execution only goes on here with
            // a backup in hand.
            var backup = await GetBackupAsync(ds);
            Target.ExecutorJobParams.SetFullActionValue<accessBackupActionConfig>(a => a.backupSet, backup?.ToSoftLink());
            // A passphrase on this controller wins over the plan's passphrase.
            Target.ExecutorJobParams.SetFullActionValue<accessBackupActionConfig>(a => a.passphrase, settings.passphrase ?? workflow.Plan?.passphrase);
            Target.ExecutorJobParams.SetFullActionValue<accessBackupActionConfig>(a => a.isEncrypted, backup?.isEncrypted);
            Target.ExecutorJobParams.SetFullActionValue<backupDownloadActionConfig>(a => a.backupSet, backup?.ToSoftLink());
            // A null storage in the returned tuple means no replication, and force means cloud
            // backups must not be skipped.
            var toReplicate = await GetStorageToReplicateAsync(workflow, backup);
            if (toReplicate.storage != null)
            {
                // Replication is set up for exactly one backup going to one target storage.
                Target.ExecutorJobParams.SetFullActionValue<backupReplicationActionConfig>(a => a.targetStorages, new[] { toReplicate.storage?.ToSoftLink() });
                Target.ExecutorJobParams.SetFullActionValue<backupReplicationActionConfig>(a => a.sourceBackups, new[] { backup?.ToSoftLink() });
                // Only a forced replication clears skipCloudBackups; otherwise that parameter is
                // left as it was.
                if (toReplicate.force)
                    Target.ExecutorJobParams.SetFullActionValue<backupReplicationActionConfig>(a => a.skipCloudBackups, false);
            }
            else
            {
                Target.ExecutorJobParams.SetFullActionValue<backupReplicationActionConfig>(a => a.disabled, true);
            }
            // The backup is kept on the target after all action parameters are written from it.
            Target.Backup = backup;
        }

        /// <summary>
        /// Worked cases: with no recovery site, the result is (null,false). For a cloud backup on
        /// S3, a site region that matches case-insensitively, or a site that allows public VM IPs,
        /// gives no replication; otherwise force is true. For example, a bucket in us-east-1 with a
        /// site in eu-west-1 and no public IPs gives force. A non-S3 cloud backup forces
        /// replication only on an AWS recovery site without public IPs, and otherwise gives none. A
        /// non-cloud backup goes on to get site storage with force false.
        /// </summary>
        private async Task<(fileStorage storage, bool force)> GetStorageToReplicateAsync(RecoveryWorkflow workflow, backupSet backup)
        {
            bool forceReplication = false;
            var site = await workflow.GetRecoverySiteAsync();
            if(site == null)
                return (null, false);

            if(backup.isCloudBackup)
            { 
                if(backup.storage.IsObjectType("cyverex.graph.awsS3Storage"))
                {
                    var s3Region = backup.storage.Get<string>("region");
                    if (site.deployVmPublicIp || site.region.Equals(s3Region, StringComparison.InvariantCultureIgnoreCase))
                        return (null, false); //no replication needed
                    else
                        forceReplication = true; // need to replicate since we are using s3 storage different from site region and public IP for VMs is not allowed.
                }
                else if (site.IsObjectType("cyverex.graph.awsRecoverySite") && !site.deployVmPublicIp)
                {
                    forceReplication = true; //in this case, the only storage possibly available for restore is the one defined at the site level. Force replication to make that storage available (if it exists)
                }
                else
                {
                    return (null, false); //no replication needed
                }
            }

            // The site's existing storage is used if present. Otherwise the service is asked to
            // create site storage, named after the plan's forest name or, failing that, the plan's
            // directory name. The "as" cast turns any reply that is not a fileStorage into null.
            var storage = site.storage ?? await requestService.ExecuteActionAsync(GraphPath.Build(site.objectPath, "cyverex.graph.createSiteStorage"), new Dictionary<string, object> { { "name", (object)(workflow.Plan.forestName ?? ((ServiceManager.Schema.Contracts.Models.directoryObject)workflow.Plan).name) } }) as fileStorage;
            // Failure to get storage is logged rather than thrown, and the null result makes
            // InitAsync disable the replication action.
            if (storage == null)
            {
                logger.Error($"Failed to get cloud site storage. Site: {site}");
                return (null, false);
            }
            return (storage, forceReplication);
        }

        public override async Task VerifyAsync(IJobActionContext context)
        {
            // Adds nothing beyond the base verification.
            await base.VerifyAsync(context);
        }
        
        private async Task<backupSet> GetBackupAsync(restoreDCSettings dcSettings)
        {
            // The storage is expanded so that backup.storage is filled in for the S3 type and
            // region checks in GetStorageToReplicateAsync.
            var options = new[] { new ExpandOption("storage") };
            // The backup is read from the "backup" path under the restore settings' object path;
            // TryGetAsync can yield null rather than throw.
            var backup = await requestService.TryGetAsync<backupSet>(GraphPath.Build(((ServiceManager.Schema.Contracts.Models.entity)dcSettings)?.objectPath, "backup"), options: options);
            // The error carries the restore settings' name to identify which controller has no
            // backup configured.
            if (backup == null)
                throw new Common.Contracts.Exceptions.NotFoundException(Resources.Errors.Forest_BackupIsNotConfigured, ((ServiceManager.Schema.Contracts.Models.directoryObject)dcSettings).name);

            return backup;
        }
    }
}
