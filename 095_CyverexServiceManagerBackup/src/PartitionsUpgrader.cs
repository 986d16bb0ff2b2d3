/*
 * Updates stored checkpoints when the contract version moves forward. UpgradeAsync checks
 * currentVersion against a series of version thresholds in order, and runs every reset whose
 * threshold is above it, so one upgrade from an old version can run several resets. Each reset
 * passes a patch function to UpdateCheckpointsAsync. That method walks every partition, loads the
 * partition's checkpoints, and sends an update only where the patch returns a non-empty object.
 * Update failures are logged as warnings and do not stop the upgrade.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using System.Linq;
using System.Threading.Tasks;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Storage.Contracts;

using log4net;

namespace Cyverex.ServiceManager.Backup;

/// <summary>
///     Resets the checkpoints of all partitions when the contract version changes.
/// </summary>
internal sealed class PartitionsUpgrader : IContractUpgrader
{
    private readonly ILog logger;
    private readonly IReaderFactory readerFactory;
    /// <summary>
    /// All checkpoint and partition reads and writes below go through this service.
    /// </summary>
    private readonly IRequestService requestService;
    private readonly IPartitionService partitionService;
    private readonly IAdSchemaLookup adSchemaLookup;
    private readonly ISchema schema;

    public PartitionsUpgrader(
        ISchema schema,
        IAdSchemaLookup adSchemaLookup,
        IRequestService requestService,
        IReaderFactory readerFactory,
        IPartitionService partitionService,
        ILog logger)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.partitionService = partitionService;
        this.readerFactory = readerFactory;
        this.adSchemaLookup = adSchemaLookup;
        this.schema = schema;
    }

    /// <summary>
    /// Each block runs when currentVersion is below its threshold. For example, currentVersion 300
    /// skips the first block and runs the 314, 329 and 370 blocks in that order.
    /// </summary>
    public async Task UpgradeAsync(int currentVersion, int newVersion)
    {
        // The flag makes RegisterPartitionsAsync run at most once per call. It is set only after
        // the await completes, so if registration throws, the flag stays false and the exception
        // leaves UpgradeAsync.
        bool partsRegistered = false;
        async Task RegisterPartsOnce()
        {
            if (partsRegistered)
                return;
            await partitionService.RegisterPartitionsAsync();
            partsRegistered = true;
        }

        //
        // v264
        //
        //        - ram
        //        - address.streetAddress
        //        - drive.disk
        //        - drive.volume
        //        - service.serviceAccount
        //

        if (currentVersion < 265)
        {
            // Partitions are registered before this full reset. The later, narrower resets do not
            // register partitions.
            await RegisterPartsOnce();
            await ResetCheckpointsAsync();
        }

        //
        // v313
        //
        //        - azuread.administrativeUnit: members@delta
        //        - azuread.directoryRole: members@delta
        //        - azuread.group: members@delta
        //        - azuread.user: manager creadentialUserRegistrationDetails member@delta ownedDevices registeredDevices
        //

        if (currentVersion < 314)
        {
            // Clears lastSnapshotState only on checkpoints of these four types that currently have
            // one.
            await ResetDeltaCheckpointsAsync(
                "microsoft.graph.administrativeUnit",
                "microsoft.graph.directoryRole",
                "microsoft.graph.group",
                "microsoft.graph.user");
        }

        //
        // v328
        //
        //        - moved microsoft.msGraphUser/orgSettings/sharePointSettings from host to tenant
        //

        if (currentVersion < 329)
        {
            // Clears structProps on every msGraphTenant checkpoint.
            await ResetTenantCheckpointsAsync();
        }

        //
        // v369
        //
        //        - exchange.mailbox delegations sendAs sendOnBehalf
        //        - azuread.user delegatedPermissionGrants@delta appRoleAssignments@delta createdObjects ownedObjects
        //        - azuread.group members@delta appRoleAssignments@delta createdObjects ownedObjects
        //

        if (currentVersion < 370)
        {
            // exchange.mailbox: fixed initial collection of forest settings on reconcile
            await ResetMailboxCheckpointsAsync();

            // azuread.users/groups: read createObject,ownedObjects read n-m
            await ResetDeltaCheckpointsAsync(
                "microsoft.graph.group",
                "microsoft.graph.user");
        }
    }

    //
    // checkpoint modifications
    //

    private async Task ResetCheckpointsAsync()
    {
        // The patch always builds a fresh checkpoint object, so lastSnapshotState is sent as
        // unset. When structProps is present, the patch also sends a filtered copy of it.
        logger.Info("Resetting checkpoints");
        await UpdateCheckpointsAsync(
            static checkPoint =>
            {
                var newCheckPoint = new checkpoint();
                if (checkPoint.lastSnapshotState != null)
                    newCheckPoint.lastSnapshotState = null;

                if (checkPoint.structProps != null)
                {
                    // For example, on a directoryObject checkpoint, the values "a",
                    // "objectLocations" and "va_x" are reduced to just "a" before being joined
                    // again.
                    var props = Constants.PropName.SplitValues(checkPoint.structProps);

                    // filter out objectLocations
                    if (!string.IsNullOrEmpty(checkPoint.structProps))
                    {
                        props = props.Where(
                            static c => !Constants.PropName.IsNameEqual(c, "objectLocations")).ToArray();
                    }

                    // filter out virtual properties from azuread.directoryObject
                    if (checkPoint.entityType.Is("microsoft.ad.directoryObject"))
                    {
                        // This also drops null entries, because c != null is checked before
                        // StartsWith.
                        props = props.Where(static c => c != null && !c.StartsWith("va_")).ToArray();
                    }

                    newCheckPoint.structProps = Constants.PropName.JoinValues(props);
                }

                return newCheckPoint;
            });
    }

    /// <summary>
    /// This lambda is not static because it captures the types array. Checkpoints with no snapshot
    /// state, or of any other type, yield null and are skipped.
    /// </summary>
    private async Task ResetDeltaCheckpointsAsync(params string[] types)
    {
        logger.Info("Resetting AzAD delta checkpoints");
        await UpdateCheckpointsAsync(
            checkPoint => checkPoint?.lastSnapshotState != null && checkPoint.entityType.IsAnyOf(types)
                ? new checkpoint { lastSnapshotState = null }
                : null);
    }

    private async Task ResetTenantCheckpointsAsync()
    {
        logger.Info("Resetting tenant checkpoints");
        await UpdateCheckpointsAsync(
            static checkPoint => checkPoint?.entityType.Is("microsoft.graph.msGraphTenant") == true
                ? new checkpoint { structProps = null }
                : null);
    }

    private async Task ResetMailboxCheckpointsAsync()
    {
        logger.Info("Resetting maibox checkpoints");
        // Clears both links and structProps of mailbox checkpoints together.
        await UpdateCheckpointsAsync(
            static checkPoint => checkPoint?.entityType.Is("microsoft.exo.mailbox") == true
                ? new checkpoint { links = null, structProps = null }
                : null);
    }

    /// <summary>
    /// The outer try stops the whole walk if a search fails, and the remaining partitions are
    /// skipped. The inner try lets a single failed update be logged while the other checkpoints
    /// continue.
    /// </summary>
    private async Task UpdateCheckpointsAsync(Func<checkpoint, checkpoint?> patchAction)
    {
        try
        {
            IEnumerable<QueryOption>? options = null;
            // The partition search runs once, before the loop, with options still null, so it
            // lists all partitions unfiltered. The reassignments inside the loop affect only the
            // checkpoint search.
            foreach (var partition in await requestService.SearchAllAsync<partition>(GraphPath.Partitions, options: options))
            {
                // now get all checkpoints of the partition and modify it accordingly
                options = new[] { new FilterOption($"{nameof(checkpoint.partitionId)} eq {partition.persistentId}") };
                // Loads only the checkpoints whose partitionId equals this partition's
                // persistentId.
                IList<checkpoint> checkPoints = await requestService.SearchAllAsync<checkpoint>(GraphPath.Checkpoints, options: options);
                foreach (var checkPoint in checkPoints)
                {
                    var newProps = patchAction(checkPoint);
                    // A null or empty patch means there is nothing to change, so no request is
                    // sent.
                    if (newProps == null || newProps.IsEmpty())
                        continue;

                    try
                    {
                        logger.Info($"Updating checkpoint props {checkPoint}");
                        // Sends only the patch object to the checkpoint's own path, not the full
                        // checkpoint that was read.
                        await requestService.UpdateAsync(GraphPath.Build(GraphPath.Checkpoints, checkPoint.GetId()),
                            newProps);
                    }
                    catch (Exception exception)
                    {
                        logger.Warn($"Failed to update checkpoint props {checkPoint}", exception);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            logger.Warn("Failed to update checkpoints", exception);
        }
    }
}
