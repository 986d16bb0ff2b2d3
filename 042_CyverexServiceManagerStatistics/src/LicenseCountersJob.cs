/*
 * Gathers licensed-user statistics on a daily schedule and stores them as one license counter
 * object. ExecuteAsync first calls CountLicensedUsersAsync, which reads the managed tenants and
 * builds per-tenant Office data. It then reads the enabled domains and counts each domain's AD
 * users against the synced on-premises IDs collected from the tenants, so the Office pass must run
 * first. The per-system values and two totals are then either created as a new counter or written
 * over the stored one. When a system ID appears that the stored counter did not list,
 * UpdateLeadAsync refreshes the lead for an activated product.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Statistics
{
    /// <summary>
    /// Internal job whose daily start time is fixed once, when the instance is constructed; Id,
    /// schedule and counter type are exposed through GetId, GetSchedule and GetCounterType.
    /// </summary>
    public class LicenseCountersJob : IInternalJob
    {
        internal const string Id = "1831143D-2F63-4C37-AEA2-96ED12F53A9E";
        /// <summary>
        /// Name given to the counter only when it is first created; the update path leaves the
        /// stored name as it is.
        /// </summary>
        private const string counterName = "Environment Statistics";
        private readonly ILog log;
        private readonly IRequestService requestService;
        private readonly IHistoryService historyService;
        private readonly IReaderFactory readerFactory;
        private readonly schedule schedule;
        private readonly ILicensingService licenseService;
        private readonly IOfficeLicenseService officeLicenseService;

        public LicenseCountersJob(IRequestService requestService, IHistoryService historyService, IReaderFactory readerFactory, ILicensingService licenseService, IOfficeLicenseService officeLicenseService, ILog log)
        {
            this.log = log;
            this.requestService = requestService;
            this.historyService = historyService;
            this.readerFactory = readerFactory;
            this.licenseService = licenseService;
            this.officeLicenseService = officeLicenseService;

            // The start is 45 minutes after the moment of construction, taken as UTC time of day
            // in ticks; for example, constructing at 10:00 UTC gives a 10:45 start.
            var time = DateTime.UtcNow.TimeOfDay.Ticks + TimeSpan.FromMinutes(45).Ticks;
            // A sum past TimeOfDay.MaxValue is wrapped by subtracting that maximum, which keeps
            // the start time in range when construction happens late in the day.
            if (time > TimeOfDay.MaxValue.Ticks)
            {
                time -= TimeOfDay.MaxValue.Ticks;
            }

            this.schedule = new dailySchedule
            {
                period = 1,
                startTime = new TimeOfDay(time)
            };
        }

        public string GetId()
        {
            return Id;
        }

        /// <summary>
        /// Must match the objectType literal in the search filter of ExecuteAsync; otherwise the
        /// job would search for a different object type than the one it reports.
        /// </summary>
        public string GetCounterType()
        {
            return "cyverex.graph.licenseCounter";
        }

        public schedule GetSchedule()
        {
            return schedule;
        }

        public async Task ExecuteAsync(CancellationToken token, IDictionary<string, object> parameters = null)
        {
            log.Info($"Collecting licensed users");
            var counters = await CountLicensedUsersAsync(token);

            // Only the first matching counter is used, so the job maintains a single stored
            // counter of this type.
            var licenseCounter = await requestService.SearchFirstAsync(GraphPath.Counters, filters: new[]
            {
                new FilterOption("objectType eq 'cyverex.graph.licenseCounter'")
            });

            if (licenseCounter is null)
            {
                // With no stored counter and no per-system values, nothing is created; a run in
                // which every system read failed leaves no empty counter behind.
                if (counters.PerSystem is null || !counters.PerSystem.Any())
                {
                    log.Info("Empty total counters.");
                    return;
                }

                // The name and systemEntity are set only here, on creation.
                var counter = new licenseCounter
                {
                    name = counterName,
                    managedSystemsStats = counters.PerSystem,
                    systemEntity = true,
                    totals = counters.Totals
                };

                await requestService.CreateAsync(
                    GraphPath.Counters,
                    counter);
            }
            else
            {
                // prevSystems is null when the stored counter has no managedSystemsStats
                // collection, and that case treats every current system as new.
                var prevSystems = licenseCounter.GetAsGraphCollection("managedSystemsStats")?.Select(item => item.Get<string>("systemId"))
                    .ToHashSet();

                // This is a lazy sequence, evaluated only by the Any check after the update.
                var newSystems = counters.PerSystem.Select(item => item.systemId);

                var counter = new licenseCounter
                {
                    managedSystemsStats = counters.PerSystem,
                    totals = counters.Totals
                };

                // The update body carries only managedSystemsStats and totals, built from this
                // run's results, so systems whose reads failed are absent from it.
                await requestService.UpdateAsync(new[] { GraphPath.Counters, licenseCounter.GetId() }, counter);

                // Example: stored systems {T1, D1} and current systems {T1, D1, D2} trigger the
                // lead update because D2 is new; a run that only loses systems does not trigger
                // it.
                if (newSystems.Any(id => prevSystems == null || !prevSystems.Contains(id)))
                {
                    await UpdateLeadAsync();
                }
            }
        }

        /// <summary>
        /// Counts licensed users stats
        /// </summary>
        private async Task<(longCounterValue[] Totals, systemCounterValue[] PerSystem)> CountLicensedUsersAsync(CancellationToken cancellationToken)
        {
            // Only id, name and disabled are requested for each tenant.
            var tenants = await requestService.SearchAllAsync<managedTenant>(GraphPath.Tenants, new[] { "id", "name", "disabled" });

            var officeUsers = new List<OfficeUsers>();
            foreach (var tenant in tenants)
            {
                if (tenant.disabled)
                {
                    log.Warn($"Ignoring counters for tenant {tenant.name} ");
                }

                // A failure for one tenant is logged and that tenant is left out, so its synced
                // IDs and licenses play no part in the AD matching or the totals.
                try
                {
                    var office = await CountLicensedOfficeUsersAsync(tenant, cancellationToken);
                    officeUsers.Add(office);
                }
                catch (Exception e)
                {
                    log.Warn($"Office counters collection failed. System: {tenant}", e);
                }
            }

            var domains = await requestService.SearchAllAsync<managedPartition>(GraphPath.Domains, new[] { "id", "name", "disabled" });

            var adUsers = new List<AdUsers>();
            foreach (var domain in domains)
            {
                // Disabled domains are skipped entirely and produce no AD counters.
                if (domain.disabled)
                {
                    log.Warn($"Ignoring counters for domain {domain.name} ");
                    continue;
                }
                try
                {
                    // Receives the Office results gathered above, which is why tenants are
                    // processed before domains.
                    var ad = await CountLicensedAdUsersAsync(domain, officeUsers, cancellationToken);
                    adUsers.Add(ad);
                }
                catch (Exception e)
                {
                    log.Warn($"AD counters collection failed. System: {domain}", e);
                }
            }

            // A single timestamp is shared by every counter value produced in this run.
            var time = DateTime.UtcNow;

            // Each domain yields two entries: enabled users with no match among the synced
            // licensed IDs, and all enabled users.
            var adCounters = adUsers.SelectMany(item => new[]
            {
                new systemCounterValue()
                {
                    name = " AD Enabled Non-Synced Users",
                    systemName = item.DomainName,
                    systemId = item.DomainId,
                    count = item.NonHybridCount,
                    collectedDateTime = time
                },
                new systemCounterValue()
                {
                    name = "AD Enabled Users",
                    systemName = item.DomainName,
                    systemId = item.DomainId,
                    count = item.TotalUsersCount,
                    collectedDateTime = time
                },
            });

            // Tenants that the license service reports as disabled get no Exchange entry and are
            // excluded from the totals below, although their synced IDs still took part in the AD
            // matching.
            var officeCounters = officeUsers.Where(l => !l.TenantDisabled).Select(l => new systemCounterValue()
            {
                name = "Exchange Online Licenses",
                systemName = l.TenantName,
                systemId = l.TenantId,
                count = l.HybridCount,
                collectedDateTime = time
            });

            // The non-hybrid total is all AD users minus the Exchange licenses of non-disabled
            // tenants; for example, 120 AD users and 50 licenses give 70.
            var totalHybrid = adUsers.Sum(item => item.TotalUsersCount) - officeUsers.Where(l => !l.TenantDisabled).Sum(item => item.HybridCount);
            // A negative difference, such as 30 AD users against 50 licenses, falls back to the
            // sum of the per-domain non-synced counts.
            if (totalHybrid < 0)
            {
                totalHybrid = adUsers.Sum(item => item.NonHybridCount);
            }

            var totals = new longCounterValue[]
            {
                new longCounterValue()
                {
                    name = "Hybrid or Cloud Users",
                    count = officeUsers.Where(l => !l.TenantDisabled).Sum(item => item.HybridCount),
                    collectedDateTime = time
                },
                new longCounterValue()
                {
                    name = "Non-Hybrid Users",
                    count = totalHybrid,
                    collectedDateTime = time
                }
            };

            // The per-system array lists the tenant entries first, followed by two entries per
            // domain.
            return (totals, officeCounters.Concat(adCounters).ToArray());
        }

        /// <summary>
        /// Counts licensed office users stats
        /// </summary>
        private async Task<OfficeUsers> CountLicensedOfficeUsersAsync(managedTenant managedTenant, CancellationToken cancellationToken)
        {
            // The entity info supplies the history partition name that the reader queries.
            var entityInfo = await historyService.GetEntityInfoAsync("microsoft.graph.user");

            // Selects enabled users that have at least one assigned license, are not deleted and
            // belong to this tenant.
            var filter =
                $"accountEnabled eq true and assignedLicenses/any() and deletedDateTime eq null and managedSystemId eq '{managedTenant.GetId()}'";

            var result = new OfficeUsers()
            {
                TenantName = managedTenant.GetName(),
                SyncedLicensedIds = new List<string>(),
                TenantId = managedTenant.GetId()
            };

            var reader =
                readerFactory.CreateReader(GraphPath.Build("history", entityInfo.Partition.name), filter, new[] { "onPremisesImmutableId" });

            // Pages are read until the reader reports Finished; cancellation is checked only when
            // a page holds items.
            while (!reader.Finished)
            {
                var items = await reader.ReadNextAsync();
                if (items.Any())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    foreach (var item in items)
                    {
                        var onPremisesImmutableId = item.Get<string>("onPremisesImmutableId");
                        // Users with a null or empty onPremisesImmutableId are not collected; the
                        // rest are decoded with DecodeBase64Id so they can later be compared with
                        // AD originalId values through IsIdEqual.
                        if (!string.IsNullOrEmpty(onPremisesImmutableId))
                        {
                            result.SyncedLicensedIds.Add(onPremisesImmutableId.DecodeBase64Id());
                        }
                    }
                }
            }

            var licenses = await officeLicenseService.GetExchangeLicensesAsync(managedTenant.GetId());

            // HybridCount is Enabled plus Warning summed over all returned Exchange licenses; for
            // example, 40 enabled and 5 warning give 45.
            result.HybridCount = licenses.Licenses.Sum(l => l.Enabled + l.Warning);
            // TenantDisabled comes from the license service response, not from the tenant's own
            // disabled flag.
            result.TenantDisabled = licenses.TenantDisabled;

            log.Info($"License counters. Tenant: {result.TenantName} Hybrid: {result.HybridCount} Synced hybrid: {result.SyncedLicensedIds.Count()}");

            return result;
        }

        /// <summary>
        /// Counts licensed active directory users stats
        /// </summary>
        private async Task<AdUsers> CountLicensedAdUsersAsync(managedPartition managedPartition, IEnumerable<OfficeUsers> officeUsers, CancellationToken cancellationToken)
        {
            var entityInfo = await historyService.GetEntityInfoAsync("microsoft.ad.directoryObject");

            // Selects enabled accounts whose objectClass contains User, that have an
            // sAMAccountName, are not deleted, carry the fixed sAMAccountType value and belong to
            // this domain.
            var filter =
                $"{nameof(directoryObject.accountEnabled)} eq true and {nameof(directoryObject.objectClass)}/any(x:x eq 'User') and {nameof(directoryObject.sAMAccountName)} ne null and {nameof(directoryObject.deletedDateTime)} eq null and {nameof(directoryObject.sAMAccountType)} eq {805306368} and {nameof(directoryObject.managedSystemId)} eq '{managedPartition.GetId()}'";

            var result = new AdUsers()
            {
                DomainName = managedPartition.GetName(),
                DomainId = managedPartition.GetId()
            };

            var reader =
                readerFactory.CreateReader(GraphPath.Build("history", entityInfo.Partition.name), filter, new[] { "originalId" });

            while (!reader.Finished)
            {
                var items = await reader.ReadNextAsync();
                if (items.Any())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    foreach (var item in items)
                    {
                        var onPremId = item.GetOriginalId();

                        // Each user is checked with IsIdEqual against the synced IDs of every
                        // tenant in officeUsers, a scan over all of them per user; for example,
                        // synced IDs {A, B} and domain users A, C and D give NonHybridCount 2 and
                        // TotalUsersCount 3.
                        if (!officeUsers.Any(item => item.SyncedLicensedIds.Any(id => id.IsIdEqual(onPremId))))
                        {
                            result.NonHybridCount++;
                        }

                        result.TotalUsersCount++;
                    }
                }
            }

            log.Info($"License counters. Domain: {result.DomainName} Non-Hybrid: {result.NonHybridCount} Total Users: {result.TotalUsersCount}");

            return result;
        }

        /// <summary>
        /// Per-tenant result of CountLicensedOfficeUsersAsync, used both for the AD matching and
        /// for the Exchange counters and totals.
        /// </summary>
        internal class OfficeUsers
        {
            /// <summary>
            /// Whether the office tenant is disabled
            /// </summary>
            internal bool TenantDisabled { get; set; }

            /// <summary>
            /// Office tenant name
            /// </summary>
            internal string TenantName { get; set; }

            /// <summary>
            /// Office tenant id
            /// </summary>
            internal string TenantId { get; set; }

            /// <summary>
            /// Hybrid users count
            /// </summary>
            internal long HybridCount { get; set; }

            /// <summary>
            /// On-premises ids of synced licensed users
            /// </summary>
            internal List<string> SyncedLicensedIds { get; set; }
        }

        /// <summary>
        /// Per-domain result of CountLicensedAdUsersAsync; both counts start at zero and are
        /// incremented for each user read.
        /// </summary>
        internal class AdUsers
        {
            /// <summary>
            /// AD domain name
            /// </summary>
            internal string DomainName { get; set; }

            /// <summary>
            /// AD domain id
            /// </summary>
            internal string DomainId { get; set; }

            /// <summary>
            /// Non hybrid users count
            /// </summary>
            internal long NonHybridCount { get; set; }

            /// <summary>
            /// Total users count
            /// </summary>
            internal long TotalUsersCount { get; set; }
        }

        /// <summary>
        /// Called from ExecuteAsync only after the counter update, and only when a new system ID
        /// appears; the lead is updated only if the product state reports activation.
        /// </summary>
        private async Task UpdateLeadAsync()
        {
            // Any exception from reading the product state or updating the lead is caught and
            // dropped, so ExecuteAsync completes normally once the counter has been saved.
            try
            {
                var state = await licenseService.GetProductStateAsync();

                if (state.IsActivated)
                {
                    await licenseService.UpdateLeadAsync();
                }
            }
            catch
            {
            }
        }
    }
}
