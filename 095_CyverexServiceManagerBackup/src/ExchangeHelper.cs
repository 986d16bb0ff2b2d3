using System.Runtime.CompilerServices;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Extensions.Options;
using Cyverex.ServiceManager.Backup.Contracts.Settings;
using Cyverex.ServiceManager.Office365.Contracts.Models.License;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;

namespace Cyverex.ServiceManager.Backup;

/// <summary>
/// Exchange helper.
/// </summary>
/// <seealso cref="Cyverex.ServiceManager.Backup.IExchangeHelper" />
public class ExchangeHelper(
    IRequestService requestService,
    IEntityRestorer entityRestorer,
    IOptions<RestoreSettings> settings,
    IAwaiter awaiter,
    ILog logger) : IExchangeHelper
{
    private readonly ILog logger = logger;
    private readonly IRequestService requestService = requestService;
    private readonly IEntityRestorer entityRestorer = entityRestorer;
    private readonly RestoreSettings settings = settings?.Value ?? new();
    private readonly IAwaiter awaiter = awaiter;
    /// <summary>
    /// These four names drive the update of trustees, the change-record filter, and the narrowing
    /// of modified properties. All three use the same list.
    /// </summary>
    private readonly string[] permProps = new string[] { "fullAccessPermissions", "sendOnBehalfPermissions", "sendAsPermissions", "otherMailboxPermissions" };

    /// <summary>
    /// Determines whether [is mail group asynchronous] [the specified path].
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>
    ///   <c>true</c> if [is mail group asynchronous] [the specified path]; otherwise, <c>false</c>.
    /// </returns>
    public async Task<bool> IsMailGroupAsync(string path)
    {
        // Only the fields that IsMailGroup reads are requested.
        var entity = await this.requestService.TryGetAsync(path, new string[] { "id", "groupTypes", "mailEnabled" }, flow: default);

        // A path that is not found gives a null entity, which IsMailGroup treats as false.
        return this.IsMailGroup(entity);
    }

    /// <summary>
    /// Determines whether the specified entity is mail group.
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <returns>
    ///   <c>true</c> if the specified entity is mail group; otherwise, <c>false</c>.
    /// </returns>
    public bool IsMailGroup(GraphObject entity)
    {
        // Null entities, non-group types, and groups where mailEnabled is false or missing are not
        // mail groups.
        if (entity == null ||
            !"microsoft.graph.group".Equals(entity.GetObjectType()) ||
            !entity.Get<bool>("mailEnabled", false))
        {
            return false;
        }

        var groupTypes = entity.Get<IEnumerable<string>>("groupTypes");

        // Unified groups are excluded even when they are mail-enabled. A group with no groupTypes
        // is still treated as a mail group.
        if (groupTypes != null &&
            groupTypes.Any(item => item.Equals("Unified")))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Gets the wait timeout.
    /// </summary>
    /// <returns>The Wait timeout.</returns>
    public TimeSpan GetWaitTimeout()
    {
        return this.settings.PostCreateWaitTimeout;
    }

    /// <summary>
    /// Waits the asynchronous.
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <param name="token">The token.</param>
    /// <param name="timeout">The timeout.</param>
    /// <returns></returns>
    public async Task<GraphObject> WaitAsync(GraphObject entity, CancellationToken token, TimeSpan? timeout = null)
    {
        if (timeout == null)
        {
            // Mail groups and objects whose type starts with "microsoft.exo" get the configured
            // post-create timeout. Every other object is only given one second to appear.
            timeout = this.IsMailGroup(entity) || entity.GetObjectType().StartsWith("microsoft.exo") ? this.settings.PostCreateWaitTimeout : TimeSpan.FromSeconds(1);
        }

        return await awaiter.WaitForObjectAsync(entity.GetOriginalPath(), timeout.Value, token: token);
    }

    /// <summary>
    /// Finds the removed license.
    /// </summary>
    /// <param name="user">The user.</param>
    /// <param name="pointInTime">The point in time.</param>
    /// <returns></returns>
    public async Task<IEnumerable<GraphObject>> FindRemovedLicenseAsync(ProtectedObject user, DateTime pointInTime)
    {
        // The license search window is centered on the point in time. For example, with a frame of
        // one hour and a point of 10:00, change records from 09:00 to 11:00 are matched.
        var to = pointInTime + this.settings.ExchangeLicenseFrame;
        var from = pointInTime - this.settings.ExchangeLicenseFrame;
        var licensePropName = HistoryRecordProps.MakeRemoved("assignedLicenses");
        var filter = $"{nameof(historyRecord.changeType)} eq '{objectChangeType.deleted}' and " +
            $"{nameof(historyRecord.lastStateId)} eq '{user.LastState.GetId()}' and " +
            $"{nameof(historyRecord.snapshotDateTime)} le {to.ToString("O")} and " +
            $"{nameof(historyRecord.snapshotDateTime)} ge {from.ToString("O")} and " +
            $"{licensePropName}/any()";
        // Records come newest first, so the loop below picks the latest license removal inside the
        // window.
        var queryOptions = new QueryOption[] { new OrderOption(nameof(historyRecord.snapshotDateTime), ascending: false), new FilterOption(filter) };
        var changeRecords = await this.requestService.SearchAllAsync(GraphPath.ChangeRecords, flow: ExecutionFlow.LocalThenNetwork, options: queryOptions);

        if (!changeRecords.Any())
        {
            this.logger.Warn($"No removed licenses record found for user {user.Live}");
            // This returns null rather than an empty collection, and RestoreLicenseAsync checks
            // for null.
            return null;
        }

        foreach (var record in changeRecords)
        {
            var removed = record.GetAsGraphCollection(licensePropName);

            // The whole removed collection from that record is returned, not only the Exchange
            // license. Reapplying it restores every license removed in that change.
            if (await this.IsExchangeLicenseAsync(user.Live.GetManagedSystemId(), removed))
            {
                return removed;
            }
        }

        this.logger.Warn($"No license removal record for user {user.Live}");
        return null;
    }

    /// <summary>
    /// Waits for user mailbox creation.
    /// </summary>
    /// <param name="liveMailbox">The live mailbox.</param>
    /// <param name="restoreCtx">The restore context.</param>
    /// <returns></returns>
    public async Task WaitLicenseAsync(GraphObject liveMailbox, RestoreContext restoreCtx)
    {
        await this.awaiter.WaitForObjectAsync(async () =>
        {
            var liveAccount = await this.requestService.TryGetAsync(liveMailbox.GetOriginalPath(), flow: ExecutionFlow.LocalThenNetwork);

            if (liveAccount != null && liveAccount.Get<bool>("SKUAssigned", false))
            {
                return liveAccount;
            }

            // Throwing here stops the wait from completing while the account is missing or has no
            // SKU assigned yet.
            throw new NotFoundException();
        }, this.settings.PostCreateWaitTimeout, token: restoreCtx.ActionContext.CancellationToken);
    }

    /// <summary>
    /// Updates the trustees.
    /// </summary>
    /// <param name="mailbox">The mailbox.</param>
    /// <param name="oldTrustee">The old trustee.</param>
    /// <param name="newTrustee">The new trustee.</param>
    public void UpdateTrustees(GraphObject mailbox, string oldTrustee, string newTrustee)
    {
        foreach (var prop in this.permProps)
        {
            var permissions = mailbox.GetAsGraphCollection(prop);

            if (permissions != null && permissions.Any())
            {
                foreach (var item in permissions)
                {
                    // Permission entries with no trustee object are left as they are.
                    var trustee = item.Get("trustee") as GraphObject;

                    // Trustee ids are compared with IsIdEqual, not plain string equality.
                    if (trustee != null && trustee.GetId().IsIdEqual(oldTrustee))
                    {
                        // The trustee is changed in place on the given mailbox, so the caller's
                        // object is changed and nothing is returned.
                        trustee.SetId(newTrustee);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Restores the license asynchronous.
    /// </summary>
    /// <param name="user">The user.</param>
    /// <param name="restoreCtx">The restore context.</param>
    public async Task<bool> RestoreLicenseAsync(ProtectedObject user, RestoreContext restoreCtx)
    {
        if (!restoreCtx.PointInTime.HasValue)
        {
            this.logger.Warn($"No point in time to find a license removal for user {user.Live}");
            return false;
        }

        // If the Exchange plan is already enabled, this counts as success and no license update is
        // sent.
        if (this.IsPlanEnabled(user.Live))
        {
            this.logger.Warn($"License is already assigned for user {user.Live}");
            return true;
        }

        // FindRemovedLicenseAsync returns null both when no record exists and when no record holds
        // an Exchange license.
        var found = await this.FindRemovedLicenseAsync(user, restoreCtx.PointInTime.Value);

        if (found == null)
        {
            return false;
        }

        // Cancellation is checked before the progress message and the license write, so a
        // cancelled restore changes nothing here.
        restoreCtx.ActionContext.ThrowIfCancellationRequested();

        await restoreCtx.ActionContext.Messages.ReportAsync(Messages.Restore_LicenseMailboxUndelete, new object[] { user.Live.GetObjectName() });
        await this.UpdateLicenseAsync(user.Live, found, restoreCtx);

        return true;
    }

    /// <summary>
    /// Collects the mailbox metadata.
    /// </summary>
    /// <param name="storedMailbox">The restored mailbox.</param>
    /// <param name="pointInTime">The point in time to match the change record.</param>
    /// <returns></returns>
    public async Task<IEnumerable<GraphObject>> CollectMailboxMetadataAsync(GraphObject storedMailbox, DateTime pointInTime)
    {
        // Permission records come first, followed by at most one address record.
        var metaRecords = new List<GraphObject>();

        // collect the permissions metadata
        metaRecords.AddRange(await this.CollectPermissionsMetadataAsync(storedMailbox, pointInTime));

        // collect the proxy/smtp addresses
        metaRecords.AddRange(await this.CollectAddressMetadataAsync(storedMailbox, pointInTime));

        return metaRecords;
    }

    /// <summary>
    /// Determines whether [is exchange license asynchronous] [the specified tenant identifier].
    /// </summary>
    /// <param name="tenantId">The tenant identifier.</param>
    /// <param name="licenses">The licenses.</param>
    /// <returns>
    ///   <c>true</c> if [is exchange license asynchronous] [the specified licenses]; otherwise, <c>false</c>.
    /// </returns>
    public async Task<bool> IsExchangeLicenseAsync(string tenantId, IEnumerable<GraphObject> licenses)
    {
        if (licenses != null)
        {
            foreach (var license in licenses)
            {
                var skuId = license.Get<Guid>("skuId");
                var disabledPlans = license.Get<IEnumerable<Guid>>("disabledPlans");
                // Guid.Empty means the SKU was not found among the subscribed SKUs or has no
                // matching Exchange plan.
                var planId = await this.GetExchangePlanAsync(tenantId, skuId);

                // A license counts only when its SKU has an Exchange plan and that plan is not in
                // disabledPlans. A missing disabledPlans list means nothing is disabled.
                if (planId != Guid.Empty &&
                    (disabledPlans == null || !disabledPlans.Contains(planId)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Removes the exchange plan asynchronous.
    /// </summary>
    /// <param name="user">The user.</param>
    /// <param name="restoreCtx">The restore context.</param>
    public async Task DisablePlanAsync(GraphObject user, RestoreContext restoreCtx)
    {
        var licenses = user.GetAsGraphCollection("assignedLicenses");

        if (licenses == null || !licenses.Any())
        {
            this.logger.Warn($"Unable to disable Exchange plan for the user: {user}");
            return;
        }

        // for each license, if the exchange plan is not disabled
        // disabled it!
        foreach (var license in licenses)
        {
            var skuId = license.Get<Guid>("skuId");
            var planId = await this.GetExchangePlanAsync(user.GetManagedSystemId(), skuId);

            if (planId != Guid.Empty)
            {
                // The existing disabled plans are copied into a new list before the Exchange plan
                // is added. The stored value is then replaced rather than appended to.
                var disabledPlans = license.Get<IEnumerable<Guid>>("disabledPlans")?.ToList() ?? new List<Guid>();

                disabledPlans.Add(planId);
                license.Set("disabledPlans", disabledPlans.ToArray());
                // Only the first license with an Exchange plan is changed. The full collection is
                // still sent, so the other licenses keep their current values, and the method
                // returns after that one update.
                await this.UpdateLicenseAsync(user, licenses, restoreCtx);
                return;
            }
        }

        // This is reached when no assigned license has an Exchange plan. In that case no update is
        // made.
        this.logger.Warn($"Unable to disable Exchange plan for the user: {user}");
    }

    /// <summary>
    /// Updates the license asynchronous.
    /// </summary>
    /// <param name="user">The user.</param>
    /// <param name="licenses">The licenses.</param>
    /// <param name="restoreCtx">The restore context.</param>
    /// <returns></returns>
    public Task UpdateLicenseAsync(GraphObject user, IEnumerable<GraphObject> licenses, RestoreContext restoreCtx)
    {
        // The object carries only assignedLicenses, so it is the sole property handed to the
        // update.
        var dummy = new GraphObject();

        dummy.Set("assignedLicenses", licenses);

        return this.entityRestorer.UpdatePropsAsync(user, dummy, restoreCtx);
    }

    /// <summary>
    /// Determines whether [is plan enabled] [the specified tenant identifier].
    /// </summary>
    /// <param name="user">The user.</param>
    /// <returns>
    ///   <c>true</c> if [is plan enabled] [the specified user]; otherwise, <c>false</c>.
    /// </returns>
    public bool IsPlanEnabled(GraphObject user)
    {
        if (user == null)
        {
            return false;
        }

        var licenses = user.GetAsGraphCollection("assignedLicenses");

        // A user with no assigned licenses is treated as disabled, even if assigned plans are
        // present.
        if (licenses == null || !licenses.Any())
        {
            return false;
        }

        var plans = user.GetAsGraphCollection("assignedPlans");

        if (plans == null || !plans.Any())
        {
            return false;
        }

        // Only the first plan whose service is Exchange (ignoring case) is checked. A missing
        // service value is read as an empty string, so it never matches.
        var plan = plans.FirstOrDefault(p => p.Get<string>("service", String.Empty).Equals("Exchange", StringComparison.OrdinalIgnoreCase));

        if (plan == null)
        {
            return false;
        }

        // Only a capabilityStatus of "Enabled" (ignoring case) counts. Any other status, or none
        // at all, returns false.
        return plan.Get<string>("capabilityStatus", String.Empty).Equals("Enabled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Determines whether [is plan enabled asynchronous] [the specified tenant identifier].
    /// </summary>
    /// <param name="tenantId">The tenant identifier.</param>
    /// <param name="userId">The user identifier.</param>
    /// <returns>
    ///   <c>true</c> if [is plan enabled asynchronous] [the specified tenant identifier]; otherwise, <c>false</c>.
    /// </returns>
    public async Task<bool> IsPlanEnabledAsync(string tenantId, string userId)
    {
        var path = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "users", userId);
        // Only the license and plan fields are requested, and the local store is tried before the
        // network.
        var user = await this.requestService.TryGetAsync(path, new string[] { "assignedLicenses", "servicePlans", "assignedPlans" }, flow: ExecutionFlow.LocalThenNetwork);

        if (user == null)
        {
            return false;
        }

        return this.IsPlanEnabled(user);
    }

    /// <summary>
    /// Gets the exchange plan asynchronous.
    /// </summary>
    /// <param name="tenantId">The tenant identifier.</param>
    /// <param name="skuId">The sku identifier.</param>
    /// <returns></returns>
    private async Task<Guid> GetExchangePlanAsync(string tenantId, Guid skuId)
    {
        // The tenant's subscribed SKUs are searched again for every SKU looked up.
        var skus = await this.requestService.SearchAllAsync(new string[] { GraphPath.MsGraphTenants, tenantId, "subscribedSkus" }, flow: ExecutionFlow.LocalThenNetwork);

        foreach (var sku in skus.Select(item => item.ToDerivedType<SubscribedSku>()))
        {
            if (sku.skuId.HasValue && skuId == sku.skuId.Value)
            {
                // for each plan, look for Exchange plan (skip archive and foundation addons)
                var serivePlans = sku.GetAsGraphCollection("servicePlans");
                
                if (serivePlans != null)
                {
                    var plan = serivePlans.FirstOrDefault(p =>
                    {
                        var name = p.Get<string>("servicePlanName", string.Empty);
                        // Any plan whose name starts with "EXCHANGE_" counts, except the archive
                        // add-on and foundation plans. The first match in the list wins.
                        return name.StartsWith("EXCHANGE_") && name != "EXCHANGE_S_ARCHIVE_ADDON" && name != "EXCHANGE_S_FOUNDATION";
                    }); 

                    // If the matching SKU has no such plan, the loop keeps going through the
                    // remaining SKUs. If nothing matches, it ends in Guid.Empty.
                    if (plan != null)
                    {
                        return plan.Get<Guid>("servicePlanId");
                    }
                }
            }
        }

        return Guid.Empty;
    }

    /// <summary>
    /// Collects the metadata for the latest removed fullAccessPermissions/sendOnBehalfPermissions/sendAsPermissions/otherMailboxPermissions properties.
    /// </summary>
    /// <param name="storedMailbox">The restored mailbox.</param>
    /// <param name="pointInTime">The point in time to match the change record.</param>
    /// <returns></returns>
    private async Task<IEnumerable<GraphObject>> CollectPermissionsMetadataAsync(GraphObject storedMailbox, DateTime pointInTime)
    {
        var removedMetaRecords = new List<GraphObject>();
        // Metadata windows only look back from the point in time. For example, with a one-day
        // frame and a point of noon, records from noon the previous day up to noon are matched.
        var to = pointInTime;
        var from = pointInTime - this.settings.ExchangeMetadataFrame;
        // A record qualifies if any one of the permission properties has removed values.
        var filter = String.Join(" or ", this.permProps.Select(p => $"{HistoryRecordProps.MakeRemoved(p)}/any()"));
        var find = $"{nameof(historyRecord.changeType)} eq '{objectChangeType.deleted}' and " +
            $"{nameof(historyRecord.lastStateId)} eq '{storedMailbox.GetId()}' and " +
            $"{nameof(historyRecord.snapshotDateTime)} le {to.ToString("O")} and " +
            $"{nameof(historyRecord.snapshotDateTime)} ge {from.ToString("O")} and " +
            $"({filter})";
        var queryOptions = new QueryOption[] { new OrderOption(nameof(historyRecord.snapshotDateTime), ascending: false), new FilterOption(find) };
        var records = await this.requestService.SearchAllAsync(GraphPath.ChangeRecords, flow: ExecutionFlow.LocalThenNetwork, options: queryOptions);

        if (!records.Any())
        {
            this.logger.Warn($"No removed permissions records found for mailbox {storedMailbox}");
            // An empty list is returned here, so CollectMailboxMetadataAsync can always add the
            // result.
            return removedMetaRecords;
        }

        foreach (var record in records)
        {
            // A record is kept only if no permission property in it has values both removed and
            // added. A property that was only partly replaced is not a pure removal.
            var removed = true;

            foreach (var prop in this.permProps)
            {
                var removedName = HistoryRecordProps.MakeRemoved(prop);
                var addedName = HistoryRecordProps.MakeAdded(prop);

                if (record.Get(removedName) != null &&
                    record.IsValueSet(addedName))
                {
                    removed = false;
                    break;
                }
            }

            if (removed)
            {
                // The modified list is narrowed to permission properties, so other changes in the
                // same record are not carried along.
                var changedProps = record.GetModifiedProps().Intersect(this.permProps).Distinct();

                if (changedProps.Any())
                {
                    // The narrowed list is written back onto the record, so later handling of this
                    // record sees only the permission properties.
                    record.Set(nameof(historyRecord.modifiedProperties), changedProps.ToArray());
                    // Every qualifying record in the window is kept, newest first, not only the
                    // latest one.
                    removedMetaRecords.Add(record);
                }
            }
        }

        return removedMetaRecords;
    }
    
    /// <summary>
    /// Collects the metadata for the latest removed emailAddresses property.
    /// </summary>
    /// <param name="storedMailbox">The restored mailbox.</param>
    /// <param name="pointInTime">The point in time to match the change record.</param>
    /// <returns></returns>
    private async Task<IEnumerable<GraphObject>> CollectAddressMetadataAsync(GraphObject storedMailbox, DateTime pointInTime)
    {
        var to = pointInTime;
        var from = pointInTime - this.settings.ExchangeMetadataFrame;
        var filter = HistoryRecordProps.MakeRemoved("emailAddresses") + " ne null";
        var find = $"{nameof(historyRecord.changeType)} eq '{objectChangeType.deleted}' and " +
            $"{nameof(historyRecord.lastStateId)} eq '{storedMailbox.GetId()}' and " +
            $"{nameof(historyRecord.snapshotDateTime)} le {to.ToString("O")} and " +
            $"{nameof(historyRecord.snapshotDateTime)} ge {from.ToString("O")} and " +
            $"{filter}";
        var queryOptions = new QueryOption[] { new OrderOption(nameof(historyRecord.snapshotDateTime), ascending: false), new FilterOption(find) };
        var records = await this.requestService.SearchAllAsync(GraphPath.ChangeRecords, flow: ExecutionFlow.LocalThenNetwork, options: queryOptions);

        // An empty array is returned, so the caller's AddRange still works.
        if (records == null || !records.Any())
        {
            this.logger.Warn($"No removed email addresses record found for mailbox {storedMailbox}");
            return Array.Empty<GraphObject>();
        }

        // Records are sorted again locally by snapshot time, newest first, so the first usable
        // record is the latest.
        records = records.OrderByDescending(item => item.Get<DateTimeOffset>(nameof(historyRecord.snapshotDateTime))).ToList();

        foreach (var record in records)
        {
            var removed = record.Get<IEnumerable<string>>(HistoryRecordProps.MakeRemoved("emailAddresses"));
            var added = record.Get<IEnumerable<string>>(HistoryRecordProps.MakeAdded("emailAddresses"));

            // don't allow restoration to previously "deleted" object
            if (removed != null &&
                removed.Any(a => a.StartsWith("smtp:ExRemoved-", StringComparison.OrdinalIgnoreCase)))
            {
                // A record whose removed addresses include an "ExRemoved-" SMTP entry is skipped,
                // and older records are tried instead.
                continue;
            }

            // if no addresses were added or the number of addresses was higher before the deletion,
            // just use the removed smtp addresses
            if (removed != null &&
                (added == null || added.Count() < removed.Count()))
            {
                // Only emailAddresses is marked as modified on the returned record, and just this
                // one record is returned.
                record.Set(nameof(historyRecord.modifiedProperties), new string[] { "emailAddresses" });
                return new[] { record };
            }
        }

        // This is reached when every record in the window was skipped.
        this.logger.Warn($"No removed email addresses found for mailbox {storedMailbox}");
        return Array.Empty<GraphObject>();
    }

    /// <summary>
    /// Collects the metadata for the latest removed additional properties.
    /// </summary>
    /// <param name="storedMailbox">The restored mailbox.</param>
    /// <param name="pointInTime">The point in time to match the change record.</param>
    /// <returns></returns>
    private async Task<IEnumerable<GraphObject>> CollectDefaultPropsMetadataAsync(GraphObject storedMailbox, DateTime pointInTime)
    {
        var to = pointInTime;
        var from = pointInTime - this.settings.ExchangeMetadataFrame;
        var change = $"{nameof(historyRecord.changeType)} eq '{objectChangeType.deleted}' and " +
            $"{nameof(historyRecord.lastStateId)} eq '{storedMailbox.GetId()}' and " +
            $"{nameof(historyRecord.snapshotDateTime)} le {to.ToString("O")} and " +
            $"{nameof(historyRecord.snapshotDateTime)} ge {from.ToString("O")}";
        var queryOptions = new QueryOption[] { new OrderOption(nameof(historyRecord.snapshotDateTime), ascending: false), new FilterOption(change) };
        // Only the newest deletion record in the window is taken, whatever properties it changed.
        var record = await this.requestService.SearchFirstAsync(new[] { GraphPath.ChangeRecords }, flow: ExecutionFlow.LocalThenNetwork, options: queryOptions);

        if (record == null)
        {
            this.logger.Warn($"No props cleanup record found for mailbox {storedMailbox}");
            return Array.Empty<GraphObject>();
        }

        // since the object has changed since the cleanup is not save to restore
        foreach (var prop in record.GetModifiedProps())
        {
            var added = HistoryRecordProps.MakeAdded(prop);

            // One added value on any modified property rejects the whole record.
            if (record.IsValueSet(added))
            {
                return Array.Empty<GraphObject>();
            }
        }

        return new[] { record };
    }
    
    /// <summary>
    /// Determines whether the specified plan identifier is exchange plan.
    /// </summary>
    /// <param name="plandId">The plan id.</param>
    /// <returns></returns>
    private bool IsExchangePlan(string plandId)
    {
        // Null or empty ids are never Exchange plans.
        if (string.IsNullOrEmpty(plandId))
        {
            return false;
        }

        // look: https://learn.microsoft.com/en-us/azure/active-directory/enterprise-users/licensing-service-plan-reference
        return new string[]
        {
            "efb87545-963c-4e0d-99df-69c6916d9eb0",
            "9aaf7827-d63c-4b61-89c3-182f06f82e5c",
            "1126bef5-da20-4f07-b45e-ad25d2581aa8",
            "176a09a6-7ec5-4039-ac02-b2791c6ba793",
            "4a82b400-a79f-41a4-b4e2-e94f5787b113",
            "d42bdbd6-c335-4231-ab3d-c8f348d5aff5",
            "efb87545-963c-4e0d-99df-69c6916d9eb0",
            "fc52cc4b-ed7d-472d-bbe7-b081c23ecc56",
            "113feb6c-3fe4-4440-bddc-54d774bf0318",
        }.Any(p => plandId.IsIdEqual(p));
    }
}
