/*
 * Adds readable names for Microsoft 365 licenses and service plans to user and group objects after
 * a read. It asks the license service for each name and falls back to the GUID text when a lookup
 * fails. Before a search or get on users or groups, PreRead adds assignedLicenses to the selection
 * whenever assignedMS365Apps or assignedMS365Licenses is requested, because PostGetAsync derives
 * both from it. For a user, each license gets a skuDisplayName, running apps are matched to
 * enabled plans, and an office365Package may be built. For a group, each license becomes an
 * assignedMS365License whose plans carry names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Policies;

/// <summary>
/// Only PostGetAsync in this class enriches results; the search hook only widens the selection, so
/// search items are not renamed here.
/// </summary>
internal class OfficeLicenseSkuDisplayNamePolicy : Policy.Contracts.Policy
{
    private readonly ILog _logger;
    private readonly IOfficeLicenseService _officeLicenseService;
    private readonly IEdmEntityType _userType;
    private readonly IEdmEntityType _groupType;

    public OfficeLicenseSkuDisplayNamePolicy(
        ILog logger,
        ISchema schema,
        IOfficeLicenseService officeLicenseService
        )
        : base(logger, PolicyType.Post, BuiltinPolicyId.OfficeLicenseSkuDisplayName)
    {
        // IsApplied compares request types by reference against these two types, while
        // PostGetAsync compares the object's type name string.
        _userType = schema.GetEntityType("microsoft.graph.user");
        _groupType = schema.GetEntityType("microsoft.graph.group");
        _logger = logger;

        _officeLicenseService = officeLicenseService;
    }

    public override Task PreSearchAsync(SearchRequest request)
    {
        PreRead(request);
        return Task.CompletedTask;
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        PreRead(request);
        return Task.CompletedTask;
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        var response = request.GetResponse();

        var entity = response.Item;
        // An empty response and any object that is neither a user nor a group are left untouched.
        if (entity is null || _userType.FullTypeName() != entity.GetObjectType() && _groupType.FullTypeName() != entity.GetObjectType())
        {
            return;
        }

        var list = new List<assignedMS365License>();

        switch (entity.GetObjectType())
        {
            case "microsoft.graph.user":
                {
                    var assignedLicenses = entity.Get("assignedLicenses", default(IEnumerable<GraphObject>));
                    var runningApps = entity.Get("assignedMS365Apps", default(IEnumerable<assignedMS365App>));
                    var tenantId = entity.GetManagedSystemId();
                    var apps = new List<assignedMS365App>();

                    // Holds the package built from the last license whose name matched; a later
                    // match overwrites an earlier one.
                    GraphObject? skuPackage = null;
                    foreach (var license in assignedLicenses!)
                    {
                        // A failed lookup returns the GUID string, which holds only hex digits and
                        // dashes, so it never passes the company/firma check below.
                        var displayName = await GetLicenseSkuFriendlyNameSafeAsync(license.Get<Guid>("skuId", default), tenantId);
                        license.Set("skuDisplayName", displayName);
                        // Null when the license has no disabledPlans, in which case no plan is
                        // treated as disabled.
                        var disabledPlans = license.Get<IEnumerable<Guid>>("disabledPlans", null!)?.ToHashSet();

                        var servicePlans = await GetAssignedPlansAsync(license, tenantId);

                        foreach (var plan in servicePlans)
                        {
                            plan.planDisplayName = await GetServicePlanFriendlyNameSafeAsync(plan.planId, tenantId);
                        }
                        if (runningApps is not null)
                        {
                            // Only enabled plans are matched to apps: an app whose appName equals
                            // the plan's service takes that plan's display name, and its planName
                            // becomes the package id.
                            foreach (var plan in servicePlans.Where(x => disabledPlans is null || !disabledPlans.Contains(x.planId)))
                            {
                                var app = runningApps.FirstOrDefault(x => x.appName == plan.service);
                                if (app is not null)
                                {
                                    app.planDisplayName = plan.planDisplayName;
                                    app.appPackageId = plan.planName;
                                    apps.Add(app);
                                }
                            }
                        }

                        // The match is case-insensitive on the resolved name, so a name containing
                        // "Company" or "FIRMA" builds the package.
                        if (displayName.Contains("company", StringComparison.InvariantCultureIgnoreCase) || displayName.Contains("firma", StringComparison.InvariantCultureIgnoreCase))
                        {
                            skuPackage = new GraphObject();
                            skuPackage.Set("licenseExpirationDate", license.Get<DateTimeOffset?>("userTermExpires", default));
                            skuPackage.Set("isTrial", false);
                            skuPackage.Set("skuId", license.Get<Guid>("skuId", default));
                        }
                    }

                    // For users the license list is cleared; it is only filled in the group
                    // branch.
                    entity.Set("assignedMS365Licenses", null);
                    entity.Set("assignedLicenses", assignedLicenses);
                    if (runningApps is not null)
                    {
                        // The app list is replaced by only the apps matched to an enabled plan, so
                        // running apps with no matching plan are dropped. It is left as read when
                        // the entity had no app list.
                        entity.Set("assignedMS365Apps", apps);
                    }

                    var office365Package = entity.Get<GraphObject>("office365Package");

                    // The package is only written when some license matched, and it then replaces
                    // any existing office365Package.
                    if ((office365Package is null || assignedLicenses!.Any()) && skuPackage is not null)
                    {
                        skuPackage.Set("appName", "O365");
                        skuPackage.Set("isTemplateMatch", false);
                        entity.Set("office365Package", skuPackage);
                    }
                }
                break;

            case "microsoft.graph.group":
                {
                    var assignedLicenses = entity.Get("assignedLicenses", default(IEnumerable<GraphObject>));
                    var tenantId = entity.GetManagedSystemId();

                    foreach (var license in assignedLicenses!)
                    {
                        var displayName = await GetLicenseSkuFriendlyNameSafeAsync(license.Get<Guid>("skuId", default), tenantId);
                        var disabledPlans = license.Get("disabledPlans", null! as IEnumerable<Guid>)?.ToHashSet();
                        var assignedPlans = await GetAssignedPlansAsync(license, tenantId);

                        // Each group license becomes one entry that keeps its disabled set and
                        // only its enabled plans.
                        assignedMS365License sku = new()
                        {
                            skuId = license.Get<Guid>("skuId", default),
                            displayName = displayName,
                            disabledPlans = disabledPlans,
                            assignedPlans = assignedPlans.ToList(),
                        };
                        list.Add(sku);

                        // Names are set on the same plan objects held by the entry, so the list
                        // added above sees them.
                        foreach (var plan in sku.assignedPlans)
                        {
                            plan.planDisplayName = await GetServicePlanFriendlyNameSafeAsync(plan.planId, tenantId);
                        }
                    }
                    entity.Set("assignedMS365Licenses", list);
                }
                break;
        }
    }

    /// <summary>
    /// Returns the SKU's friendly name from the license service. Any exception is logged and
    /// replaced by the GUID's string form, so a failed lookup does not abort the read.
    /// </summary>
    private async Task<string> GetLicenseSkuFriendlyNameSafeAsync(Guid skuId, string tenant)
    {
        try
        {
            return await _officeLicenseService.GetLicenseSkuFriendlyName(skuId, tenant);

        }
        catch (Exception e)
        {
            _logger.Error($"Failed resolving display name for license {skuId}", e);
            return skuId.ToString();
        }
    }

    /// <summary>
    /// Same fallback as for SKUs: an exception is logged and the plan GUID's string form is used.
    /// </summary>
    private async Task<string> GetServicePlanFriendlyNameSafeAsync(Guid planId, string tenant)
    {
        try
        {
            return await _officeLicenseService.GetServicePlanFriendlyName(planId, tenant);

        }
        catch (Exception e)
        {
            _logger.Error($"Failed resolving display name for service plan {planId}", e);
            return planId.ToString();
        }
    }

    /// <summary>
    /// Gets the tenant's plans for this SKU and drops those listed in disabledPlans; with no
    /// disabledPlans, every plan is returned. The result is materialized so that later loops which
    /// set names act on the same objects.
    /// </summary>
    private async Task<IEnumerable<assignedMS365App>> GetAssignedPlansAsync(GraphObject license, string tenantId)
    {
        var skuId = license.Get("skuId", default(Guid));
        var availablePlans = await _officeLicenseService.GetTenantLicenseServicePlans(tenantId, skuId);
        var disabledPlans = license.Get("disabledPlans", null! as IEnumerable<Guid>)?.ToHashSet();

        var result = (availablePlans.Where(x => disabledPlans is null || !disabledPlans.Contains(x.planId))).ToArray();
        return result;
    }

    private bool IsApplied(ReadRequest request)
    {
        // Reference comparison against the schema types resolved in the constructor.
        return request.EntityType == _userType || request.EntityType == _groupType;
    }

    private void PreRead(ReadRequest request)
    {
        // The selection is widened only when attributes are selected and one of the derived
        // properties is among them, since both are computed from assignedLicenses.
        if (IsApplied(request) && request.Attributes.IsAnySelected && request.Attributes.IsAllOrSelectedAnyOf("assignedMS365Apps", "assignedMS365Licenses"))
        {
            request.Attributes.AddSelected("assignedLicenses");
        }
    }
}
