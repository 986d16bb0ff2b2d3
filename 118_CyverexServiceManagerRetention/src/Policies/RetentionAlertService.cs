/*
 * Keeps one system alert, keyed by a fixed meta string, in step with whether any attached
 * archive-type database exists. ValidateRulesAsync may raise the alert when no such database is
 * counted and a rule moves items to an archive. OnChangeArchiveDatabaseAsync dismisses the alert
 * once such a database is counted. Both methods decide through the same count query. Raising is
 * skipped when the license check refuses the archive databases path or when an alert with the same
 * meta already exists.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Retention.Contracts;
using Cyverex.ServiceManager.Retention.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using System.Linq;

namespace Cyverex.ServiceManager.Retention.Policies;

public sealed class RetentionAlertService : IRetentionAlertService
{
    public RetentionAlertService(log4net.ILog logger, ISchema schema, IRetentionService retentionService, IRequestService requestService, 
        ISystemAlertsService systemAlertsService, IAlertActionsBuilder alertActionsBuilder, ILicenseCheck licenseCheck)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.systemAlertsService = systemAlertsService;
        this.alertActionsBuilder = alertActionsBuilder;
        this.licenseCheck = licenseCheck;
    }
    
    /// <summary>
    /// Raises at most one alert, for the first rule that moves items to an archive, and
    /// only while no attached archive database exists. It never dismisses; that happens only
    /// through OnChangeArchiveDatabaseAsync. An empty sequence leaves any existing alert as it is.
    /// </summary>
    public async Task ValidateRulesAsync(IEnumerable<retentionRule> rules)
    {
        if(!await IsConfiguredArchiveDatabases())
        {
            // Only the two archive actions qualify, so rules with action remove never raise the
            // alert. Example: for rules [remove, alwaysMoveToArchive, moveToArchiveWhenAvailable],
            // the second rule is picked.
            var firstPathAlertRule = rules.FirstOrDefault(r => r.action == retentionAction.moveToArchiveWhenAvailable || r.action == retentionAction.alwaysMoveToArchive);

            if (firstPathAlertRule != null)
            {
                await RaiseAlert(firstPathAlertRule.GetId());
            }/* else keep the alert */
        }
    }

    public async Task OnChangeArchiveDatabaseAsync()
    {
        if(await IsConfiguredArchiveDatabases())
        {
            await DismissAlert();
        }
    }

    private async Task RaiseAlert(string ruleId)
    {
        // The alert's only action links to the archive databases path, so without read access to
        // it nothing is raised.
        if(!await licenseCheck.IsReadablePathAsync(GraphPath.ArchiveDatabases))
        {
            return;
        }

        // An existing alert with this meta is left as it is, and no create-or-update call is made,
        // so repeated validations do not touch it again.
        var alert = await systemAlertsService.GetLastAsync(AlertMeta);
        
        if (alert == null)
        {
            var actions = alertActionsBuilder.BuildGraphReference(GraphPath.ArchiveDatabases, Messages.Retention_AlertButtonConfigureArchiveDatabase, false);

            await systemAlertsService.CreateOrUpdateAsync(Messages.Retention_AlertAdjustArchiveDatabaseSubject, actions,
                severity.high, true, AlertMeta, Messages.Retention_AlertAdjustArchiveDatabaseDescription);
        }
    }

    private async Task DismissAlert()
    {
        // Dismissing by meta finds whatever alert RaiseAlert created without keeping its id.
        await systemAlertsService.DismissByMetaAsync(AlertMeta);
    }

    private async Task<bool> IsConfiguredArchiveDatabases()
    {
        // Counts only databases of archive type that are attached, so a detached archive database
        // does not count. The enum value is interpolated by its member name into the filter text.
        var option = new QueryOption[] { new FilterOption($"DatabaseType eq '{archiveDatabaseType.archive}' and attached eq true") };

        var count = await requestService.CountAsync(GraphPath.ArchiveDatabases, option);

        return count > 0;
    }

    /// <summary>
    /// Single key shared by the lookup, the creation and the dismissal of this alert.
    /// </summary>
    const string AlertMeta = "ArchiveDatabaseNotConfigured";

    private readonly log4net.ILog logger;
    private readonly IRequestService requestService;
    private readonly ISystemAlertsService systemAlertsService;
    private readonly IAlertActionsBuilder alertActionsBuilder;
    private readonly ILicenseCheck licenseCheck;
}
