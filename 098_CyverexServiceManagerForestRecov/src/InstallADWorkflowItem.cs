/*
 * Sets up and checks a recovery workflow step that promotes a server to a domain controller by
 * installing Active Directory. InitAsync runs the base initialization first and then copies this
 * step's settings into the target's executor job parameters for the promotion, computer rename,
 * network adapter DNS, DNS forwarder and DNS delegation actions. VerifyAsync reports problems with
 * the DSRM password, the directory folders and the global catalog choice, then runs the base
 * checks. ConnectAsync reaches the host using this step's own credential properties.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using log4net;
using System.Linq.Expressions;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class InstallADWorkflowItem : RecoveryWorkflowItem<installADFRDCSettings>
    {
        public InstallADWorkflowItem(installADFRDCSettings controllerSettings, ILog logger, ISchema schema, RecoveryWorkflow workflow, IRequestService requestService, persistentDomainController controller, IHostDiscoveryService hostDiscoveryService, IPropertyValidator propertyValidator, IMessagesService messagesHelper, IJobContextService jobContextService)
            : base(controllerSettings, logger, schema, workflow, requestService, controller, hostDiscoveryService, propertyValidator, messagesHelper, jobContextService)
        {
        }

        /// <summary>
        /// Comes from the same installDnsServer setting that decides, in InitAsync, whether custom
        /// forwarders and zone delegations are written.
        /// </summary>
        public override bool IsDnsServer => settings.installDnsServer;

        /// <summary>
        /// The primary client DNS address is wrapped in an array and passed to Combine with the
        /// alternate addresses; InitAsync hands the result to the network adapter action.
        /// </summary>
        public override string[] ClientDnsAddresses => new[] { settings.dnsClientServerAddress }.Combine(settings.alternateDNSServerAddresses);

        public override async Task InitAsync()
        {
            await base.InitAsync();
            // Despite its name, this is the target's executor job parameters and not the
            // constructor argument, so every write below lands on the job that runs on the target.
            var controllerSettings = Target.ExecutorJobParams;
            // The forest-wide action config from the root context supplies only the automatic
            // forwarder selection flag used further down.
            var actionConfig = workflow.RootContext.GetConfig<forestRecoveryActionConfig>();
            controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.dnsDomainName, settings.domainName);
            controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.siteName, settings.siteName);
            controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.domainUserName, settings.domainUserName);
            controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.domainUserPassword, settings.domainUserPassword);
            // A DSRM password on this controller wins; otherwise the plan's password is used, and
            // the value is null when there is no plan. VerifyAsync checks this same effective
            // value.
            controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.dSRMPassword, settings.dSRMPassword ?? workflow.Plan?.dSRMPassword);
            controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.databasePath, settings.databasePath);
            controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.logPath, settings.logPath);
            controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.sYSVOLPath, settings.sYSVOLPath);
            controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.installDnsServer, settings.installDnsServer);
            controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.setAsGlobalCatalogServer, settings.setAsGlobalCatalogServer);
            controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.skipChecks, settings.skipChecks);
            // Read-only replica is set to false whatever the settings hold.
            controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.readOnlyReplica, false);
            // The replication partner is written only when a source is given; with a null or empty
            // source, the job parameter keeps whatever value it already had.
            if (!string.IsNullOrEmpty(settings.replicationSource))
                controllerSettings.SetFullActionValue<promoteControllerActionConfig>(a => a.replicationPartner, settings.replicationSource);

            // The target's NetBIOS name is used as the new computer name.
            controllerSettings.SetFullActionValue<renameComputerActionConfig>(a => a.computerName, Target.ControllerNetbiosName);
            controllerSettings.SetFullActionValue<networkAdapterActionConfig>(a => a.dnsClientServerAddresses, ClientDnsAddresses);
            controllerSettings.SetFullActionValue<dnsForwardersActionConfig>(a => a.dnsForwardersAutoSelection, actionConfig.selectDnsForwardersAutomatically);
            // Custom forwarders and zone delegations are only pushed when the DNS role is
            // installed, while the auto-selection flag above is written in every case.
            if (settings.installDnsServer)
            {
                controllerSettings.SetFullActionValue<dnsForwardersActionConfig>(a => a.customDnsForwarders, settings.customDnsForwarders);
                controllerSettings.SetFullActionValue<dnsDelegationActionConfig>(a => a.customDnsZoneDelegations, settings.customDnsZoneDelegations);
            }
        }

        public override async Task VerifyAsync(IJobActionContext context)
        {
            // Reported at error severity, and it uses the same controller-then-plan fallback that
            // InitAsync applied.
            await propertyValidator.CheckStringValueAsync(settings, nameof(settings.dSRMPassword), settings.dSRMPassword ?? workflow.Plan?.dSRMPassword, context, severity.error);
            await VerifyDirectoryFoldersAsync(context, nameof(settings.sYSVOLPath), nameof(settings.databasePath), nameof(settings.logPath));
            // A disabled global catalog raises only a warning, so verification continues.
            if (!settings.setAsGlobalCatalogServer)
                await context.ReportVerificationtAsync(Resources.Messages.Forest_GlobalCatalogDisabled, severity.warning, settings);

            // The base checks run last, after this step's own findings are reported.
            await base.VerifyAsync(context);
        }

        public override Task<hostAddress> ConnectAsync(IJobActionContext context)
        {
            // The credentials are passed as property names of the settings rather than values, so
            // ConnectAlternateHostAsync resolves them itself.
            return ConnectAlternateHostAsync(context, nameof(settings.targetHostUserName), nameof(settings.targetHostUserPassword));
        }
    }
}
