/*
 * Restores a backup in place on a domain controller. After the base media item initialises,
 * InitAsync turns the authoritativeRestore setting into executor job parameters, and ConnectAsync
 * connects through the domain host path. Only two subtypes are recognised; for any other value,
 * including null, no restore parameters are written.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class RestoreBackupWorkflowItem : MediaWorkflowItem<inplaceRestoreFRDCSettings>
    {
        public RestoreBackupWorkflowItem(
            inplaceRestoreFRDCSettings controllerSettings,
            ILog logger,
            ISchema schema,
            RecoveryWorkflow workflow,
            IRequestService requestService,
            persistentDomainController controller,
            IBackupStorageService backupStorageService,
            IHostDiscoveryService hostDiscoveryService,
            IPropertyValidator propertyValidator,
            IMessagesService messagesHelper,
            IJobContextService jobContextService)
            : base(controllerSettings, logger, schema, workflow, requestService, controller, backupStorageService, hostDiscoveryService, propertyValidator, messagesHelper, jobContextService)
        {
        }

        public override async Task InitAsync()
        {
            await base.InitAsync();

            // Logs the setting before it is matched, so the chosen restore mode can be seen in
            // debug output.
            logger.Debug($"settings.authoritativeRestore: {settings.authoritativeRestore}");

            ruleParameters edm = Target.ExecutorJobParams;
            if (settings.authoritativeRestore is enabledAuthoritativeRestore enabled)
            {
                // nameof makes the keys "subtree" and "versionIncrement", matching the property
                // names.
                edm.Set(nameof(enabled.subtree), enabled.subtree);
                edm.Set(nameof(enabled.versionIncrement), enabled.versionIncrement);
                // For the enabled subtype, completeAuthoritativeRestore is set to false and the
                // subtree is passed on.
                edm.Set("completeAuthoritativeRestore", false);
            }
            else if (settings.authoritativeRestore is fullAuthoritativeRestore full)
            {
                // For the full subtype, completeAuthoritativeRestore is set to true and only
                // versionIncrement is passed, with no subtree key written.
                edm.Set("completeAuthoritativeRestore", true);
                edm.Set(nameof(full.versionIncrement), full.versionIncrement);
            }
        }

        public override Task<hostAddress> ConnectAsync(IJobActionContext context)
        {
            return ConnectDomainHostAsync(context);
        }
    }
}
