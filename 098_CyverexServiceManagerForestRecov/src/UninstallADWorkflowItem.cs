/*
 * Prepares, checks and connects one recovery workflow step for a persisted domain controller,
 * driven by its uninstall settings. Initialization runs the base setup first, then copies the
 * domain credentials and a directory-restore password into the target's executor job parameters.
 * Verification checks that same password, taking the controller's value or else the plan's, before
 * the base checks of unbindable fields. Connecting goes through the inherited domain-host path.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;
using MoreLinq.Extensions;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class UninstallADWorkflowItem : RecoveryWorkflowItem<uninstallADFRDCSettings>
    {
        /// <summary>
        /// Passes every dependency unchanged to the base class; no state of its own is kept here.
        /// </summary>
        public UninstallADWorkflowItem(uninstallADFRDCSettings controllerSettings, ILog logger, ISchema schema, RecoveryWorkflow workflow, IRequestService requestService, persistentDomainController controller, IHostDiscoveryService hostDiscoveryService, IPropertyValidator propertyValidator, IMessagesService messagesHelper, IJobContextService jobContextService)
            : base(controllerSettings, logger, schema, workflow, requestService, controller, hostDiscoveryService, propertyValidator, messagesHelper, jobContextService)
        {
        }

        public override async Task InitAsync()
        {
            // Init base class
            await base.InitAsync();

            // Setup domain settings
            GraphObject rp = Target.ExecutorJobParams;
            rp.Set(nameof(settings.domainUserName), settings.domainUserName, false);
            rp.Set(nameof(settings.domainUserPassword), settings.domainUserPassword, false);
            // The controller's own password is written here, falling back to the plan password
            // in the same way as verification does.
            rp.Set(nameof(settings.dSRMPassword), settings.dSRMPassword ?? workflow.Plan?.dSRMPassword, false);
        }

        public override async Task VerifyAsync(IJobActionContext context)
        {
            // Required values
            await propertyValidator.CheckStringValueAsync(settings, nameof(settings.dSRMPassword), settings.dSRMPassword ?? workflow.Plan?.dSRMPassword, context, severity.warning);

            // Base verification of unbindable fields
            await base.VerifyAsync(context);
        }

        public override Task<hostAddress> ConnectAsync(IJobActionContext context)
        {
            // Delegates to the base class's domain-host connection instead of a local connection
            // step.
            return ConnectDomainHostAsync(context);
        }
    }
}
