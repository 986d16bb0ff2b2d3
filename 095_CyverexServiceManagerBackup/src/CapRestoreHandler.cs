/*
 * Before a conditional access policy is created or updated, checks that the apps in its included
 * and excluded cloud app lists exist as service principals in the tenant. An entry counts as
 * missing when its id is a non-empty GUID that matches no service principal appId. Missing entries
 * are named in a warning and removed. If none remain, the included list becomes the single value
 * "None" and the excluded list is set to null, which is kept in the changed properties.
 */
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies.V1;
using static MoreLinq.Extensions.BatchExtension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup;

public class CapRestoreHandler : IRestoreHandler
{
    private readonly ILog logger;
    private readonly IEdmEntityType policyType;
    private readonly IRequestService requestService;

    public CapRestoreHandler(ISchema schema, IRequestService requestService, ILog logger)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.policyType = schema.GetEntityType("microsoft.graph.conditionalAccessPolicy");
    }

    public async Task OnPreUpdateAsync(UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        if (target.ObjectType != policyType)
        {
            return;
        }

        await ValidateAppsAsync(target, entityUpdate, context);
    }

    public async Task OnPreCreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        if (target.ObjectType != policyType)
        {
            return;
        }

        await ValidateAppsAsync(target, entityUpdate, context);
    }

    private async Task ValidateAppsAsync(RestoreTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        var includedApps = entityUpdate.ChangedProps.GetAsGraphCollection("va_includedCloudApps");
        // A null collection means the list is not being changed, so no lookup is made.
        if (includedApps != null)
        {
            var missingApps = await GetMissingAppsAsync(includedApps, target);
            if (missingApps.Any())
            {
                // Warning names come from each entry object, with duplicates removed.
                var names = missingApps.Select(a => a.Get<GraphObject>("entry")).Where(a => a != null).Select(a => a.GetObjectName()).Distinct().ToArray();

                await context.ReportWarningAsync(new RestoreReportItem(target.LastState, false), string.Format(Messages.Restore_IncludedCapAppMissing, string.Join(", ", names)), "va_includedCloudApps");
                // GetMissingAppsAsync returns elements taken from includedApps itself, so Except
                // removes exactly those.
                var filteredApps = includedApps.Except(missingApps).ToArray();
                if (filteredApps.Any())
                {
                    entityUpdate.ChangedProps.Set("va_includedCloudApps", filteredApps);
                }
                else
                {
                    entityUpdate.ChangedProps.Set("va_includedCloudApps", new string[] { "None" });
                }
            }
        }

        var excludedApps = entityUpdate.ChangedProps.GetAsGraphCollection("va_excludedCloudApps");
        if (excludedApps != null)
        {
            var missingApps = await GetMissingAppsAsync(excludedApps, target);
            if (missingApps.Any())
            {
                var names = missingApps.Select(a => a.Get<GraphObject>("entry")).Where(a => a != null).Select(a => a.GetObjectName()).Distinct().ToArray();
                await context.ReportWarningAsync(new RestoreReportItem(target.LastState, false), string.Format(Messages.Restore_ExcludedCapAppMissing, string.Join(", ", names)), "va_excludedCloudApps");

                var filteredApps = excludedApps.Except(missingApps).ToArray();
                if (filteredApps.Any())
                {
                    entityUpdate.ChangedProps.Set("va_excludedCloudApps", filteredApps);
                }
                else
                {
                    // preserveNulls keeps the null in the changed properties, so the exclusion
                    // list is cleared rather than left unchanged.
                    entityUpdate.ChangedProps.Set("va_excludedCloudApps", null, preserveNulls: true);
                }
            }
        }
    }

    private async Task<IEnumerable<GraphObject>> GetMissingAppsAsync(IEnumerable<GraphObject> apps, RestoreTarget target)
    {
        // Ids are taken from each item's entry object; items without an entry or an id are
        // dropped, and duplicates are removed.
        var appIds = apps.Select(a => a.Get<GraphObject>("entry")).Where(a => a != null).Select(a => a.GetId()).Where(a => a != null).Distinct().ToArray();

        // Filter empty items
        // Checks for GUID uses Guid.Parse because App Ids are pre-parsed into human-readable format
        var filteredApps = appIds.Where(item => Guid.TryParse(item, out var value) && value != Guid.Empty).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // When no id is a usable GUID, no request is sent and nothing is reported missing.
        if (!filteredApps.Any())
        {
            return Array.Empty<GraphObject>();
        }

        // The search covers servicePrincipals in the tenant of the backed-up object's managed
        // system and fetches only id and appId.
        var managedSystemId = target.LastState.GetManagedSystemId();
        var props = new[] { "id", "appId" };
        var path = GraphPath.Build(GraphPath.MsGraphTenants, managedSystemId, "servicePrincipals");

        // Every 15 items are searched separately with max 3 threads
        var rawAppEntities = (await filteredApps.Batch(15).PartitionAsync(3, async chunk =>
        {
            // Each batch becomes one OR filter such as "appId eq 'g1' or appId eq 'g2'". For
            // example, 40 ids give batches of 15, 15 and 10.
            var apiFilter = string.Join(" or ", chunk.Select(id => $"appId eq '{id}'"));
            return await requestService.SearchAllAsync(path, props, new[] { new FilterOption(apiFilter) }, flow: ExecutionFlow.Direct);
        })).SelectMany(a => a).ToArray();

        // Case-insensitive, so a difference in GUID casing between the stored id and the returned
        // appId is not counted as missing.
        var foundAppIds = rawAppEntities.Select(item => item.Get<string>("appId")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return apps.Where(a =>
        {
            var id = a.Get<GraphObject>("entry")?.GetId();
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }

            // Filters the original list rather than the distinct ids, so every duplicate entry of
            // a missing app is returned and later removed.
            return filteredApps.Contains(id) && !foundAppIds.Contains(id);
        }).ToArray();
    }
}
