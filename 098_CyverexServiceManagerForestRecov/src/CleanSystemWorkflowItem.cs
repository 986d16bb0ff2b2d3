/*
 * Prepares and validates a domain controller that is restored onto a clean system from media, as a
 * workflow item built on MediaWorkflowItem with alternateRestoreFRDCSettings. InitAsync lets the
 * base class initialise first. It then writes values into the target's executor job parameters,
 * drawing on this controller's settings and on the forest recovery plan config held in the
 * workflow's root context. Those values cover Active Directory installation, the adapter's DNS
 * client list, NetBIOS and LLMNR, DNS forwarders, zone delegations and the administrator account.
 * VerifyAsync checks the DSRM password and directory folders before base verification, and
 * ConnectAsync reaches an alternate host through the target host credential properties.
 */
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Agents = Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Extensions;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class CleanSystemWorkflowItem : MediaWorkflowItem<alternateRestoreFRDCSettings>
    {
        public CleanSystemWorkflowItem(alternateRestoreFRDCSettings controllerSettings,
            ILog logger, ISchema schema, RecoveryWorkflow workflow, IRequestService requestService, 
            persistentDomainController controller, IHostDiscoveryService hostDiscoveryService,
            IBackupStorageService backupStorageService, IPropertyValidator propertyValidator, 
            IMessagesService messagesHelper, IJobContextService jobContextService)
            : base(controllerSettings, logger, schema, workflow, requestService, controller, backupStorageService,
                hostDiscoveryService, propertyValidator, messagesHelper, jobContextService)
        {

        }

        /// <summary>
        /// Reported as a DNS server in every case, which agrees with installDnsServer being forced
        /// to true in InitAsync.
        /// </summary>
        public override bool IsDnsServer => true;

        /// <summary>
        /// The controller's own DNS client address comes first and the alternate DNS server
        /// addresses are combined after it; InitAsync writes this list to the network adapter
        /// action.
        /// </summary>
        public override string[] ClientDnsAddresses => new[] { settings.dNSClientServerAddress }
            .Combine(settings.alternateDNSServerAddresses);

        public override async Task InitAsync()
        {
            var jobParams = Target.ExecutorJobParams;
            await base.InitAsync();

            // The per-controller DSRM password wins; only when it is null does the plan-wide
            // password apply, and a null plan also gives null.
            jobParams.SetFullActionValue<installActiveDirectoryActionConfig>(
                a => a.dSRMPassword,
                settings.dSRMPassword ?? workflow.Plan?.dSRMPassword);

            jobParams.SetFullActionValue<installActiveDirectoryActionConfig>(
                a => a.databasePath, settings.databasePath);
            jobParams.SetFullActionValue<installActiveDirectoryActionConfig>(
                a => a.logPath, settings.logPath);
            jobParams.SetFullActionValue<installActiveDirectoryActionConfig>(
                a => a.sYSVOLPath, settings.sYSVOLPath);
            // DNS Server is installed on every controller restored this way, regardless of
            // settings.
            jobParams.SetFullActionValue<installActiveDirectoryActionConfig>(
                a => a.installDnsServer, true);

            jobParams.SetFullActionValue<networkAdapterActionConfig>(
                a => a.dnsClientServerAddresses, ClientDnsAddresses);

            // The computer name is a plain job parameter rather than an action-specific value.
            jobParams.Set("computerName", Target.ControllerNetbiosName);

            // NetBIOS, LLMNR and forwarder auto-selection come from the plan-wide config, not from
            // this controller's settings.
            var planParams = workflow.RootContext.GetConfig<forestRecoveryActionConfig>();

            // Each protocol gets its own state. For example, disableNetBIOSProtocol true and
            // disableLLMNRProtocol false gives NetBIOS disable and LLMNR unspecified.
            if (planParams.disableNetBIOSProtocol || planParams.disableLLMNRProtocol)
            {
                jobParams.SetFullActionValue<configureNetBIOSActionConfig>(
                    a => a.stateNetBIOSProtocol,
                    planParams.disableNetBIOSProtocol ?
                    ServiceManager.Schema.Contracts.Models.Agents.protocolState.disable : ServiceManager.Schema.Contracts.Models.Agents.protocolState.unspecified);

                jobParams.SetFullActionValue<configureNetBIOSActionConfig>(
                    a => a.stateLLMNRProtocol,
                    planParams.disableLLMNRProtocol ?
                    ServiceManager.Schema.Contracts.Models.Agents.protocolState.disable : ServiceManager.Schema.Contracts.Models.Agents.protocolState.unspecified);
            }
            else
            {
                // When neither protocol is to be disabled, the whole configure-NetBIOS action is
                // marked disabled instead of receiving states.
                jobParams.SetFullActionValue<configureNetBIOSActionConfig>(a => a.disabled, true);
            }

            jobParams.SetFullActionValue<dnsForwardersActionConfig>(
                a => a.dnsForwardersAutoSelection, planParams.selectDnsForwardersAutomatically);

            // Custom forwarders and zone delegations are per controller, while the auto-selection
            // flag above is per plan.
            jobParams.SetFullActionValue<dnsForwardersActionConfig>(
                a => a.customDnsForwarders, settings.customDnsForwarders);

            jobParams.SetFullActionValue<dnsDelegationActionConfig>(
                a => a.customDnsZoneDelegations, settings.customDnsZoneDelegations);

            jobParams.SetFullActionValue<resetAdminAccountPasswordActionConfig>(
                a => a.newAdminPassword, settings.newAdministratorPassword);

            jobParams.SetFullActionValue<resetAdminAccountPasswordActionConfig>(
                a => a.adminUserName, settings.administratorUserName);
        }

        public override async Task VerifyAsync(IJobActionContext context)
        {
            // Validates the same effective value InitAsync writes, the controller password or else
            // the plan password, with error severity.
            await propertyValidator.CheckStringValueAsync(settings,
                nameof(settings.dSRMPassword),
                settings.dSRMPassword ?? workflow.Plan?.dSRMPassword,
                context, severity.error);

            // The three folder settings are passed by property name so problems can be attributed
            // to the matching setting.
            await VerifyDirectoryFoldersAsync(context,
                nameof(settings.sYSVOLPath), nameof(settings.databasePath), nameof(settings.logPath));

            // Base verification runs only after the checks specific to this item have been
            // reported.
            await base.VerifyAsync(context);
        }

        /// <summary>
        /// Credentials are passed as property names of the settings, not values, so the helper
        /// resolves them itself.
        /// </summary>
        public override Task<Cyverex.ServiceManager.Schema.Contracts.Models.Agents.hostAddress> ConnectAsync(IJobActionContext context)
        {
            return ConnectAlternateHostAsync(context, nameof(settings.targetHostUserName),
                nameof(settings.targetHostUserPassword));
        }
    }
}
