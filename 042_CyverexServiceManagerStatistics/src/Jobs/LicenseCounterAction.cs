/*
 * Counts licensed users from stored history data and saves the result as one license counter
 * object in the counters graph. SafeExecuteAsync first counts Office tenant users, then directory
 * users, creating the counter if it is missing or overwriting its stats otherwise. Directory
 * counting must run after tenant counting because it matches directory ids against the synced ids
 * gathered from the tenants. After the counter is saved, the license lead is refreshed through the
 * licensing service when the product is activated and either an update is forced or the last
 * report is older than the lead period.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using log4net;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Statistics.Jobs;

internal sealed class LicenseCounterAction : JobActionBase<licenseCounterActionConfig>
{
    /// <summary>
    /// Fixed id given to the counter when it is first created, so every later run updates that same
    /// object.
    /// </summary>
    private const string Id = "1831143D-2F63-4C37-AEA2-96ED12F53A9E";
    private const string counterName = "Environment Statistics";
    private readonly IRequestService requestService;
    private readonly IHistoryService historyService;
    private readonly ILicensingService licenseService;
    private readonly IOfficeLicenseService officeLicenseService;
    private readonly TimeSpan licenseCounterUpdatePeriod = TimeSpan.FromDays(1);
    /// <summary>
    /// Maximum age of the last license report before the lead is refreshed at the end of
    /// SafeExecuteAsync.
    /// </summary>
    private readonly TimeSpan leadUpdatePeriod = TimeSpan.FromDays(30);

    public LicenseCounterAction(IRequestService requestService,
        IHistoryService historyService,
        ILicensingService licenseService,
        IOfficeLicenseService officeLicenseService,
        ILog logger)
        : base(logger)
    {
        this.requestService = requestService;
        this.historyService = historyService;
        this.licenseService = licenseService;
        this.officeLicenseService = officeLicenseService;
    }

    protected override async Task<actionResult> SafeExecuteAsync(
        licenseCounterActionConfig actionConfig,
        IJobActionContext context)
    {
        logger.Info("Collecting licensed users");
        // Returns null when no license counter exists yet, which sends execution down the create
        // branch.
        var counter = await requestService.SearchFirstAsync<licenseCounter>(GraphPath.Counters,
            null,
            new[]
            {
                new FilterOption("objectType eq 'cyverex.graph.licenseCounter'")
            });
        // The configured force flag only counts when a counter already exists; a freshly created
        // counter never forces a lead update on its own.
        var forceUpdate = counter != null && actionConfig.forceUpdate;
        var counterValues = await CountLicensedUsersAsync(context.CancellationToken);
        if (counter == null)
        {
            // With no stored counter and nothing counted, no empty counter is created and the run
            // still ends as a success.
            if (counterValues.UsersPerSystem == null || !counterValues.UsersPerSystem.Any())
            {
                logger.Info("Empty total counters.");
                return context.AllocateResult<commonActionResult>(executionResult.success, true);
            }

            await CreateLicenseCounterAsync(counterValues);
        }
        else
        {
            // Ids of the systems recorded by the previous run; null when the stored counter has no
            // managedSystemsStats.
            var previousSystemIds = counter.GetAsGraphCollection("managedSystemsStats")?.Select(item => item.Get<string>("systemId"))
                .ToHashSet();
            var systemIds = counterValues.UsersPerSystem.Select(item => item.systemId);
            // Only the per-system stats and totals are sent, so the counter's id, name and
            // built-in flag stay as created.
            await requestService.UpdateAsync(GraphPath.Build(GraphPath.Counters, counter.GetId()),
                new licenseCounter
                {
                    managedSystemsStats = counterValues.UsersPerSystem,
                    totals = counterValues.Totals
                });
            // A system that was not in the previous stats forces a lead update; when the previous
            // set is null, any current system counts as new, while an empty current list never
            // forces.
            forceUpdate = forceUpdate || systemIds.Any(id => previousSystemIds?.Contains(id) != true);
        }

        await context.Messages.ReportAsync(Messages.Stats_LicenseCounterUpdated);
        var productInfo = await licenseService.GetProductStateAsync();
        logger.Info($"License state {productInfo?.LicenseStatus} Last report: {productInfo?.LastReportTime}");
        // Both the activation check and the age check must hold, e.g. an activated product last
        // reported 40 days ago refreshes the lead even without forcing.
        if (productInfo?.IsActivated == true && (forceUpdate || productInfo?.LastReportTime.IsOutdated(leadUpdatePeriod) == true))
        {
            await UpdateLeadAsync(context);
        }

        return context.AllocateResult<commonActionResult>(executionResult.success);
    }

    /// <summary>
    /// Builds the counter as a built-in object with the fixed id and name, carrying the same stats
    /// and totals the update branch would write.
    /// </summary>
    private async Task CreateLicenseCounterAsync(CounterValues counterValues)
    {
        var counter = new licenseCounter
        {
            id = Id,
            name = counterName,
            managedSystemsStats = counterValues.UsersPerSystem,
            builtIn = true,
            totals = counterValues.Totals
        };

        await requestService.CreateAsync(GraphPath.Counters, counter);
    }

    private async Task<CounterValues> CountLicensedUsersAsync(CancellationToken cancellationToken)
    {
        var officeUsers = new List<OfficeUsers>();
        // Each source is counted only when history exists for its type; otherwise its list stays
        // empty and contributes zero to every total.
        if (await IsHistoryEnabledAsync("microsoft.graph.user"))
        {
            var managedTenants =
                await requestService.SearchAllAsync<managedTenant>(GraphPath.Tenants, new List<string> { "id", "name", "disabled" });
            foreach (var tenant in managedTenants)
            {
                if (tenant.disabled)
                {
                    logger.Warn($"Ignoring counters for tenant {tenant.name} ");
                }

                // A failure for one tenant is logged and that tenant is left out, so the remaining
                // tenants are still counted.
                try
                {
                    officeUsers.Add(await CountLicensedOfficeUsersAsync(tenant, cancellationToken));
                }
                catch (Exception ex)
                {
                    logger.Warn($"Office counters collection failed. System: {tenant}", ex);
                }
            }
        }

        var adUsers = new List<AdUsers>();
        if (await IsHistoryEnabledAsync("microsoft.ad.directoryObject"))
        {
            var managedPartitions =
                await requestService.SearchAllAsync<managedPartition>(GraphPath.Domains, new List<string> { "id", "name", "disabled" });
            foreach (var domain in managedPartitions)
            {
                // Disabled domains are skipped entirely and add nothing to the AD counters or
                // totals.
                if (domain.disabled)
                {
                    logger.Warn($"Ignoring counters for domain {domain.name} ");
                    continue;
                }

                try
                {
                    // The Office results gathered above are passed in so each directory user can
                    // be matched against the synced ids of every tenant.
                    adUsers.Add(await CountLicensedAdUsersAsync(domain, officeUsers, cancellationToken));
                }
                catch (Exception ex)
                {
                    logger.Warn($"AD counters collection failed. System: {domain}", ex);
                }
            }
        }

        // One timestamp is shared by every counter value from this run so they all report the same
        // collection time.
        var time = DateTime.UtcNow;
        // Each domain yields two per-system values, its non-synced count and its total enabled
        // users.
        var adCountersPerSystem = adUsers.SelectMany(item => new[]
        {
            new systemCounterValue
            {
                name = " AD Enabled Non-Synced Users",
                systemName = item.DomainName,
                systemId = item.DomainId,
                count = item.NonHybridCount,
                collectedDateTime = time
            },
            new systemCounterValue
            {
                name = "AD Enabled Users",
                systemName = item.DomainName,
                systemId = item.DomainId,
                count = item.TotalUsersCount,
                collectedDateTime = time
            }
        });
        // Tenants whose license lookup reported them disabled produce no per-system value and are
        // excluded from the hybrid total below.
        var officeCountersPerSystem = officeUsers
            .Where(c => !c.TenantDisabled)
            .Select(item => new systemCounterValue
            {
                name = "Exchange Online Licenses",
                systemName = item.TenantName,
                systemId = item.TenantId,
                count = item.HybridCount,
                collectedDateTime = time
            });
        var allAdUsers = adUsers.Sum(item => item.TotalUsersCount);
        var hybridOrCloudUsers = officeUsers.Where(c => !c.TenantDisabled).Sum(item => item.HybridCount);
        // Non-hybrid users are derived as all directory users minus Exchange licenses, e.g. 500
        // users and 120 licenses give 380.
        var nonHybridUsers = allAdUsers - hybridOrCloudUsers;
        if (nonHybridUsers < 0)
        {
            // When licenses exceed directory users, e.g. 100 users and 150 licenses, the
            // difference would be -50, so the per-domain non-synced counts are summed instead.
            nonHybridUsers = adUsers.Sum(item => item.NonHybridCount);
        }

        return new CounterValues
        {
            Totals = new[]
            {
                new longCounterValue
                {
                    name = "Hybrid or Cloud Users",
                    count = hybridOrCloudUsers,
                    collectedDateTime = time
                },
                new longCounterValue
                {
                    name = "Non-Hybrid Users",
                    count = nonHybridUsers,
                    collectedDateTime = time
                }
            },
            UsersPerSystem = officeCountersPerSystem.Concat(adCountersPerSystem).ToArray()
        };
    }

    private async Task<bool> IsHistoryEnabledAsync(string typeName)
    {
        return await historyService.HasHistoryAsync(typeName);
    }

    private async Task<OfficeUsers> CountLicensedOfficeUsersAsync(GraphObject managedTenant, CancellationToken cancellationToken)
    {
        var result = new OfficeUsers
        {
            TenantName = managedTenant.GetName(),
            TenantId = managedTenant.GetId()
        };
        // Selects enabled, licensed, non-deleted users of this tenant; single quotes in the id are
        // doubled to keep the OData string literal intact.
        var exceptChanges = $"accountEnabled eq true and assignedLicenses/any() and deletedDateTime eq null and managedSystemId eq '{managedTenant.GetId()?.Replace("'", "''")}'";
        var queryOptions = new QueryOption[]
        {
            new TopOption(int.MaxValue),
            new FilterOption(exceptChanges)
        };
        var userData = await requestService.SearchAllAsync(
            GraphPath.Build("history",
                "microsoft.graph.user"),
            new[] { "onPremisesImmutableId" },
            queryOptions,
            ExecutionFlow.Queued);
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var graphObject in userData)
        {
            // The immutable id is read either as a GUID string or as base64 that decodes to a
            // GUID; values matching neither form are ignored, as are empty ones.
            var im = graphObject.Get<string>("onPremisesImmutableId", null);
            if (string.IsNullOrEmpty(im))
            {
                continue;
            }

            if (Guid.TryParse(im, out var syncedId))
            {
                result.SyncedLicensedIds.Add(syncedId);

                continue;
            }

            var decodedImmutableId = im.DecodeBase64Id();
            if (!string.IsNullOrEmpty(decodedImmutableId)
                && Guid.TryParse(decodedImmutableId, out syncedId))
            {
                result.SyncedLicensedIds.Add(syncedId);
            }
        }

        // The hybrid count comes from the Exchange license totals, not from the users queried
        // above, e.g. 40 enabled plus 5 in warning give 45.
        var office365Licenses = await officeLicenseService.GetExchangeLicensesAsync(managedTenant.GetId());
        result.HybridCount = office365Licenses.Licenses.Sum(l => l.Enabled + l.Warning);
        result.TenantDisabled = office365Licenses.TenantDisabled;
        logger.Info($"License counters. Tenant: {result.TenantName} Hybrid: {result.HybridCount} Synced hybrid: {result.SyncedLicensedIds.Count()}");
        return result;
    }

    private async Task<AdUsers> CountLicensedAdUsersAsync(GraphObject managedPartition,
        IEnumerable<OfficeUsers> officeUsers,
        CancellationToken cancellationToken)
    {
        var result = new AdUsers
        {
            DomainName = managedPartition.GetName(),
            DomainId = managedPartition.GetId()
        };
        // Limits the history query to enabled, non-deleted user objects of this partition that
        // have a sAMAccountName and the given sAMAccountType.
        var exceptChanges = $"accountEnabled eq true and objectClass/any(x:x eq 'User') and sAMAccountName ne null and deletedDateTime eq null and sAMAccountType eq {805306368} and managedSystemId eq '{managedPartition.GetId()?.Replace("'", "''")}'";
        var queryOptions = new QueryOption[]
        {
            new TopOption(int.MaxValue),
            new FilterOption(exceptChanges)
        };
        var users = await requestService.SearchAllAsync(
            GraphPath.Build("history",
                "microsoft.ad.directoryObject"),
            new[] { "originalId" },
            queryOptions,
            ExecutionFlow.Queued);
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var graphObject in users)
        {
            var originalId = graphObject.GetOriginalId();
            // A user counts as non-hybrid only when its originalId parses as a GUID that no tenant
            // listed as synced; a missing, unparsable or matched id counts as hybrid.
            if (!string.IsNullOrEmpty(originalId)
                && Guid.TryParse(originalId, out var possibleSourceAnchor)
                && !officeUsers.Any(
                    item => item.SyncedLicensedIds.Any(id => id == possibleSourceAnchor)))
            {
                result.NonHybridCount++;
            }
            else
            {
                result.HybridCount++;
            }

            // Every user increments the total, so the total always equals the non-hybrid and
            // hybrid counts added together.
            result.TotalUsersCount++;
        }

        logger.Info($"License counters. Domain: {result.DomainName} Non-Hybrid: {result.NonHybridCount} Total Users: {result.TotalUsersCount}");
        return result;
    }

    /// <summary>
    /// Failures are logged and swallowed so a lead update problem never changes the action's
    /// successful result; the message is reported only after the update succeeds.
    /// </summary>
    private async Task UpdateLeadAsync(IJobActionContext context)
    {
        try
        {
            await licenseService.UpdateLeadAsync();
            await context.Messages.ReportAsync(Messages.Stats_LicenseMetaUpdated);
        }
        catch (Exception ex)
        {
            logger.Error("Failed to update SFR", ex);
        }
    }

    /// <summary>
    /// Per-tenant result of CountLicensedOfficeUsersAsync; its synced ids feed the directory
    /// matching and its hybrid count feeds the totals.
    /// </summary>
    internal class OfficeUsers
    {
        internal bool TenantDisabled { get; set; }

        internal string TenantName { get; set; }

        internal string TenantId { get; set; }

        internal long HybridCount { get; set; }

        /// <summary>
        /// GUIDs decoded from the tenant's licensed users' immutable ids, compared against
        /// directory originalIds.
        /// </summary>
        internal List<Guid> SyncedLicensedIds = new();
    }

    /// <summary>
    /// Per-domain result of CountLicensedAdUsersAsync, used for the per-system values and the
    /// non-hybrid totals.
    /// </summary>
    internal class AdUsers
    {
        internal string DomainName { get; set; }

        internal string DomainId { get; set; }

        internal long NonHybridCount { get; set; }

        internal long HybridCount { get; set; }

        internal long TotalUsersCount { get; set; }
    }

    /// <summary>
    /// Values written to the counter: the two overall totals and the per-system entries.
    /// </summary>
    internal class CounterValues
    {
        internal longCounterValue[] Totals { get; set; }

        internal systemCounterValue[] UsersPerSystem { get; set; }
    }
}
