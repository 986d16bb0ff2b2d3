/*
 * Prepares, checks and connects one domain controller whose Active Directory is reinstalled during
 * forest recovery. InitAsync runs the base setup and then copies this item's settings into the
 * target's executor job parameters, keyed by the action config type that reads each value: demote,
 * promote, rename computer, network adapter, DNS forwarders and DNS delegation. VerifyAsync runs
 * its own checks on the DSRM password and folder paths, warns about a disabled global catalog, and
 * then runs the base checks. ConnectAsync goes through ConnectDomainHostAsync.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class ReinstallADWorkflowItem : RecoveryWorkflowItem<reinstallADFRDCSettings>
    {
        public ReinstallADWorkflowItem(reinstallADFRDCSettings controllerSettings,
            ILog logger,
            ISchema schema,
            RecoveryWorkflow workflow,
            IRequestService requestService,
            persistentDomainController controller,
            IHostDiscoveryService hostDiscoveryService,
            IPropertyValidator propertyValidator,
            IMessagesService messagesHelper,
            IJobContextService jobContextService)
            : base(controllerSettings, logger, schema, workflow, requestService, controller, hostDiscoveryService, propertyValidator, messagesHelper, jobContextService)
        {
        }

        /// <summary>
        /// The same installDnsServer setting is also passed to the promote action in InitAsync, so
        /// this property and the promote step agree.
        /// </summary>
        public override bool IsDnsServer => settings.installDnsServer;

        /// <summary>
        /// The primary client DNS address comes first, followed by the alternates; InitAsync writes
        /// this array to the network adapter action.
        /// </summary>
        public override string[] ClientDnsAddresses => new[] { settings.dnsClientServerAddress }.Combine(settings.alternateDNSServerAddresses);

        public override async Task InitAsync()
        {
            // The base initialisation is awaited before any value is written to Target's
            // parameters.
            await base.InitAsync();

            // destination holds the target's executor job parameters, and rootConfig is the
            // forest-wide config from the workflow's root context, which is read only for DNS
            // forwarder auto-selection.
            ruleParameters destination = Target.ExecutorJobParams;
            forestRecoveryActionConfig rootConfig = workflow.RootContext.GetConfig<forestRecoveryActionConfig>();

            // The demote and promote actions are given the same domain user name and password from
            // settings.
            destination.SetFullActionValue<demoteControllerActionConfig>(a => a.domainUserName, settings.domainUserName);

            destination.SetFullActionValue<demoteControllerActionConfig>(a => a.domainUserPassword, settings.domainUserPassword);
            // If the item has no DSRM password, the plan's password is used; if both are null,
            // null is written. The same fallback appears in the promote step and in VerifyAsync,
            // so change all three together.
            destination.SetFullActionValue<demoteControllerActionConfig>(a => a.dSRMPassword, settings.dSRMPassword ?? workflow.Plan?.dSRMPassword);
            destination.SetFullActionValue<promoteControllerActionConfig>(a => a.dnsDomainName, settings.domainName);

            destination.SetFullActionValue<promoteControllerActionConfig>(a => a.siteName, settings.siteName);
            destination.SetFullActionValue<promoteControllerActionConfig>(a => a.domainUserName, settings.domainUserName);
            destination.SetFullActionValue<promoteControllerActionConfig>(a => a.domainUserPassword, settings.domainUserPassword);
            destination.SetFullActionValue<promoteControllerActionConfig>(a => a.dSRMPassword, settings.dSRMPassword ?? workflow.Plan?.dSRMPassword);

            destination.SetFullActionValue<promoteControllerActionConfig>(a => a.databasePath, settings.databasePath);
            destination.SetFullActionValue<promoteControllerActionConfig>(a => a.logPath, settings.logPath);
            destination.SetFullActionValue<promoteControllerActionConfig>(a => a.sYSVOLPath, settings.sYSVOLPath);
            destination.SetFullActionValue<promoteControllerActionConfig>(a => a.installDnsServer, settings.installDnsServer);

            destination.SetFullActionValue<promoteControllerActionConfig>(a => a.setAsGlobalCatalogServer, settings.setAsGlobalCatalogServer);

            destination.SetFullActionValue<promoteControllerActionConfig>(a => a.skipChecks, settings.skipChecks);
            // A read-only replica is always requested as false here, whatever the settings hold.
            destination.SetFullActionValue<promoteControllerActionConfig>(a => a.readOnlyReplica, false);
            // replicationPartner is written only when a source is given; for a null or empty
            // source, no value is set for it here.
            if (!String.IsNullOrEmpty(settings.replicationSource))
            {
                destination.SetFullActionValue<promoteControllerActionConfig>(a => a.replicationPartner, settings.replicationSource);
            }

            // The computer name comes from Target's NetBIOS name, not from settings.
            destination.SetFullActionValue<renameComputerActionConfig>(a => a.computerName, Target.ControllerNetbiosName);

            destination.SetFullActionValue<networkAdapterActionConfig>(a => a.dnsClientServerAddresses, ClientDnsAddresses);

            destination.SetFullActionValue<dnsForwardersActionConfig>(a => a.dnsForwardersAutoSelection, rootConfig.selectDnsForwardersAutomatically);
            destination.SetFullActionValue<dnsForwardersActionConfig>(a => a.customDnsForwarders, settings.customDnsForwarders);

            destination.SetFullActionValue<dnsDelegationActionConfig>(a => a.customDnsZoneDelegations, settings.customDnsZoneDelegations);
        }

        public override async Task VerifyAsync(IJobActionContext context)
        {
            // The check validates the same fallback value that InitAsync writes, so a password set
            // only on the plan passes the check.
            await propertyValidator.CheckStringValueAsync(settings, nameof(settings.dSRMPassword), settings.dSRMPassword ?? workflow.Plan?.dSRMPassword, context, severity.error);

            await VerifyDirectoryFoldersAsync(context, nameof(settings.sYSVOLPath), nameof(settings.databasePath), nameof(settings.logPath));

            // A disabled global catalog is reported with warning severity, not error.
            if (!settings.setAsGlobalCatalogServer)
            {
                await context.ReportVerificationtAsync(Messages.Forest_GlobalCatalogDisabled, severity.warning, settings);
            }

            // The base checks run after the checks specific to this item.
            await base.VerifyAsync(context);
        }

        public override Task<hostAddress> ConnectAsync(IJobActionContext context)
        {
            // The connection uses the domain host path; RemoveDCWorkflowItem calls
            // base.ConnectAsync instead.
            return ConnectDomainHostAsync(context);
        }
    }
}
