/*
 * A recovery workflow step whose settings are of type installADFromMediaFRDCSettings and which
 * feeds domain controller promotion parameters to the target host's job. InitAsync first awaits
 * base initialization, then writes domain, credential, path, DNS and global catalog values from
 * the settings into the target's executor job parameters, grouped by the action config they belong
 * to. VerifyAsync checks required strings and folders, warns about discouraged choices, and
 * finally runs the base checks. ConnectAsync reaches the host with the settings' own target host
 * credentials.
 */
using System;
using System.Threading.Tasks;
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
using MoreLinq.Extensions;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class RestoreIfmWorkflowItem : MediaWorkflowItem<installADFromMediaFRDCSettings>
    {
        public RestoreIfmWorkflowItem(installADFromMediaFRDCSettings controllerSettings, ILog logger, ISchema schema, RecoveryWorkflow workflow, IRequestService requestService, persistentDomainController controller, IBackupStorageService backupStorageService, IHostDiscoveryService hostDiscoveryService, IPropertyValidator propertyValidator, IMessagesService messagesHelper, IJobContextService jobContextService)
            : base(controllerSettings, logger, schema, workflow, requestService, controller, backupStorageService, hostDiscoveryService, propertyValidator, messagesHelper, jobContextService)
        {
        }

        /// <summary>
        /// The same installDnsServer flag also decides, in InitAsync, whether custom forwarders and
        /// zone delegations are written.
        /// </summary>
        public override bool IsDnsServer => settings.installDnsServer;

        /// <summary>
        /// Each read builds a new one-element array holding the primary client DNS address and
        /// combines it with the alternate addresses.
        /// </summary>
        public override string[] ClientDnsAddresses => new[] { ((restoreFromBackupFRDCSettings)settings).dNSClientServerAddress }.Combine(((restoreFromBackupFRDCSettings)settings).alternateDNSServerAddresses);

        /// <summary>
        /// Base initialization is awaited before any parameter is written. Every value below goes
        /// into the same ruleParameters object, keyed by action config type and member.
        /// </summary>
        public override async Task InitAsync()
        {
            // Init base class
            await base.InitAsync();

            // Setup domain settings
            ruleParameters rp = Target.ExecutorJobParams;
            // The root context config is read only for its automatic forwarder selection flag.
            forestRecoveryActionConfig nc = workflow.RootContext.GetConfig<forestRecoveryActionConfig>();
            rp.SetFullActionValue<promoteControllerActionConfig>(a => a.dnsDomainName, ((dCJobSettings)settings).domainName);
            rp.SetFullActionValue<promoteControllerActionConfig>(a => a.siteName, ((dCJobSettings)settings).siteName);

            rp.SetFullActionValue<promoteControllerActionConfig>(a => a.domainUserName, settings.domainUserName);
            rp.SetFullActionValue<promoteControllerActionConfig>(a => a.domainUserPassword, settings.domainUserPassword);

            // The plan-level DSRM password is used only when the item's own value is null; an
            // empty string does not fall back. If Plan is null as well, null is written.
            rp.SetFullActionValue<promoteControllerActionConfig>(a => a.dSRMPassword, settings.dSRMPassword ?? workflow.Plan?.dSRMPassword);
            rp.SetFullActionValue<promoteControllerActionConfig>(a => a.databasePath, settings.databasePath);
            rp.SetFullActionValue<promoteControllerActionConfig>(a => a.logPath, settings.logPath);
            rp.SetFullActionValue<promoteControllerActionConfig>(a => a.sYSVOLPath, settings.sYSVOLPath);
            rp.SetFullActionValue<promoteControllerActionConfig>(a => a.installDnsServer, settings.installDnsServer);
            rp.SetFullActionValue<promoteControllerActionConfig>(a => a.setAsGlobalCatalogServer, settings.setAsGlobalCatalogServer);
            // Each of these settings is copied as is, with no fallback, so an unset path or flag
            // reaches the action with the settings' value.
            rp.SetFullActionValue<promoteControllerActionConfig>(a => a.skipChecks, settings.skipChecks);

            // These are not likely used but let's have sanitized defaults.
            // also note that only one replication parnter is supported
            rp.SetFullActionValue<promoteControllerActionConfig>(a => a.readOnlyReplica, false);
            // The replication partner is written only for a non-empty source; otherwise this call
            // is skipped.
            if (!string.IsNullOrEmpty(settings.replicationSource)) { rp.SetFullActionValue<promoteControllerActionConfig>(a => a.replicationPartner, settings.replicationSource); }

            // Host baseline
            rp.SetFullActionValue<renameComputerActionConfig>(a => a.computerName, Target.ControllerNetbiosName);

            // Setup DNS values
            // Note that these settings are used regardless of the setting "Install DNS server"
            rp.SetFullActionValue<networkAdapterActionConfig>(a => a.dnsClientServerAddresses, ClientDnsAddresses);

            // DNS Forwarders
            rp.SetFullActionValue<dnsForwardersActionConfig>(a => a.dnsForwardersAutoSelection, nc.selectDnsForwardersAutomatically);
            // The forwarder auto-selection flag above is written in every case. The custom
            // forwarder and delegation lists are added only when a DNS server is installed.
            if (settings.installDnsServer)
            {
                rp.SetFullActionValue<dnsForwardersActionConfig>(a => a.customDnsForwarders, ((restoreFromBackupFRDCSettings)settings).customDnsForwarders);
                rp.SetFullActionValue<dnsDelegationActionConfig>(a => a.customDnsZoneDelegations, ((restoreFromBackupFRDCSettings)settings).customDnsZoneDelegations);
            }
        }

        public override async Task VerifyAsync(IJobActionContext context)
        {
            // Required values
            await propertyValidator.CheckStringValueAsync(settings, nameof(settings.dSRMPassword), settings.dSRMPassword ?? workflow.Plan?.dSRMPassword, context, severity.warning);
            // The domain credentials are checked with the validator's default severity, unlike the
            // DSRM password above.
            await propertyValidator.CheckStringValueAsync(settings, nameof(settings.domainUserName), context);
            await propertyValidator.CheckStringValueAsync(settings, nameof(settings.domainUserPassword), context);
            // The three folder settings are passed by property name so they are verified together.
            await VerifyDirectoryFoldersAsync(context, nameof(settings.sYSVOLPath), nameof(settings.databasePath), nameof(settings.logPath));

            // Discouraged values
            if (!settings.setAsGlobalCatalogServer)
            {
                // A disabled global catalog is only reported as a warning, so verification carries
                // on.
                await context.ReportVerificationtAsync(Messages.Forest_GlobalCatalogDisabled, severity.warning, settings);
            }

            // Base verification of unbindable fields
            await base.VerifyAsync(context);
        }

        public override Task<hostAddress> ConnectAsync(IJobActionContext context)
        {
            // Connection uses the credential properties named here rather than a domain host
            // connection.
            return ConnectAlternateHostAsync(context, nameof(settings.targetHostUserName), nameof(settings.targetHostUserPassword));
        }
    }
}
