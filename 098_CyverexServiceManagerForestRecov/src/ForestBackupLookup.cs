namespace Cyverex.ServiceManager.ForestRecovery;

using System;
using System.Threading.Tasks;

using log4net;

using Contracts;
using Provider.Contracts;
using Resources;
using ServiceManager.Schema.Contracts.Models.StorageManagement;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;

/// <summary>
/// Represents the service that lookup into forest recovery backups.
/// </summary>
public class ForestBackupLookup : IForestBackupLookup
{
    private readonly ILog logger;
    private readonly IRequestService requestService;

    /// <summary>
    /// Constructor.
    /// </summary>
    public ForestBackupLookup(ILog logger, IRequestService requestService)
    {
        this.logger = logger;
        this.requestService = requestService;
    }

    /// <summary>
    /// Gets the lastest daily backup pertaining to a specific domain controller, if any.
    /// </summary>
    /// <param name="dcName">The domain controller's FQDN.</param>
    /// <param name="storageType">The desired storage-type.</param>
    public async Task<backupSet?> GetLatestBackupAsync(string dcName, storageType? storageType)
    {
        // The name is escaped so a quote inside it cannot end the string literal early;
        // isTemporary eq false keeps temporary backups out of every lookup.
        var filter = $"{nameof(backupSet.hostName)} eq '{EscapeLiteral(dcName)}' and {nameof(backupSet.isTemporary)} eq false";
        if (storageType.HasValue)
        {
            filter += $" and {nameof(backupSet.storageType)} eq '{storageType.Value}'";
        }

        return await SearchBackupAsync(filter);
    }

    /// <summary>
    /// Gets the lastest daily backup pertaining to a specific domain-controller before a specific point-in-time, if any.
    /// </summary>
    /// <param name="dcName">The domain controller's FQDN.</param>
    /// <param name="storageType">The desired storage-type.</param>
    /// <param name="pointInTime">A <see cref="DateTime"/> represeting the point-in-time.</param>
    public Task<backupSet?> GetLatestBackupBeforePointAsync(string dcName, storageType? storageType, DateTime pointInTime)
    {
        // The bound is inclusive (le), so a backup taken exactly at pointInTime still matches; "O"
        // writes the round-trip ISO 8601 form, offset included.
        var filter = $"{nameof(backupSet.hostName)} eq '{EscapeLiteral(dcName)}' and {nameof(backupSet.isTemporary)} eq false " +
                     $" and {nameof(backupSet.backupDateTime)} le {pointInTime.ToString("O")}";
        if (storageType.HasValue)
        {
            filter += $" and {nameof(backupSet.storageType)} eq '{storageType.Value}'";
        }

        return SearchBackupAsync(filter);
    }

    /// <summary>
    /// Gets the lastest daily backup pertaining to a specific domain-controller after a specific point-in-time, if any.
    /// </summary>
    /// <param name="dcName">The domain controller's FQDN.</param>
    /// <param name="storageType">The desired storage-type.</param>
    /// <param name="pointInTime">A <see cref="DateTime"/> represeting the point-in-time.</param>
    public Task<backupSet?> GetLatestBackupAfterPointAsync(string dcName, storageType? storageType, DateTime pointInTime)
    {
        // The bound is inclusive (ge), and because results are newest first, this returns the
        // newest backup at or after pointInTime, not the one closest to it.
        var filter = $"{nameof(backupSet.hostName)} eq '{EscapeLiteral(dcName)}' and {nameof(backupSet.isTemporary)} eq false " +
                     $" and {nameof(backupSet.backupDateTime)} ge {pointInTime.ToString("O")}";
        if (storageType.HasValue)
        {
            filter += $" and {nameof(backupSet.storageType)} eq '{storageType.Value}'";
        }

        return SearchBackupAsync(filter);
    }

    /// <summary>
    /// Gets the lastest daily backup pertaining to any forest, if any.
    /// </summary>
    /// <param name="networkOnly">Whether to ignore backups stored locally.</param>
    public async Task<backupSet?> GetLatestBackupAsync(bool networkOnly)
    {
        // Filtering on forestName ne null limits results to forest-level backups; backupDateTime
        // ne null keeps undated sets out of the date ordering.
        var filter = $"{nameof(backupSet.isTemporary)} eq false and {nameof(backupSet.forestName)} ne null" +
                     $" and {nameof(backupSet.backupDateTime)} ne null";
        if (networkOnly)
        {
            // Any forest matches here, so the result is the newest forest backup overall,
            // whichever forest it belongs to.
            filter += $" and {nameof(backupSet.storageType)} eq '{storageType.network}'";
        }

        return await SearchBackupAsync(filter);
    }

    /// <summary>
    /// Gets the lastest forest recovery backup pertaining to a forest, if any.
    /// </summary>
    /// <param name="forestName">The forest's FQDN.</param>
    public Task<backupSet?> GetLatestForestBackupAsync(string forestName)
    {
        return SearchForestBackupAsync(forestName, null);
    }

    /// <summary>
    /// Gets a specific forest recovery backup pertaining to a forest.
    /// </summary>
    /// <param name="forestName">The forest's FQDN.</param>
    /// <param name="pointInTime">A <see cref="DateTime"/> represeting the point-in-time, if any.</param>
    public Task<backupSet?> GetForestBackupAsync(string forestName, DateTime pointInTime)
    {
        return SearchForestBackupAsync(forestName, pointInTime);
    }

    /// <summary>
    /// Gets a specific domain recovery backup pertaining to a forest.
    /// </summary>
    /// <param name="domainName">The domain's FQDN.</param>
    /// <param name="pointInTime">A <see cref="DateTime"/> represeting the point-in-time, if any.</param>
    public async Task<backupSet?> GetDomainBackupAsync(string domainName, DateTime? pointInTime = null)
    {
        var filter = $"{nameof(backupSet.domainName)} eq '{EscapeLiteral(domainName)}' and {nameof(backupSet.isTemporary)} eq false";
        if (pointInTime.HasValue)
        {
            // The property name is written literally here rather than with nameof, so it must be
            // renamed by hand if the model property changes.
            filter += $" and backupDateTime le {pointInTime.Value.ToString("O")}";
        }

        return await SearchBackupAsync(filter);
    }

    private async Task<backupSet?> SearchForestBackupAsync(string forestName, DateTime? pointInTime)
    {
        // Forest backups are only looked for on network storage; a forest backup held only locally
        // is never returned.
        var filter = $"{nameof(backupSet.forestName)} eq '{EscapeLiteral(forestName)}' and {nameof(backupSet.storageType)} eq '{storageType.network}'" +
                     $" and {nameof(backupSet.isTemporary)} eq false";
        if (pointInTime.HasValue)
        {
            filter += $" and backupDateTime le {pointInTime.Value.ToString("O")}";
        }

        var backup = await SearchBackupAsync(filter);
        // Unlike the other lookups, which return null when nothing matches, a forest lookup with
        // no match throws, so callers never see null from this path.
        if (backup is null)
        {
            // The message depends on whether a point in time was given, telling apart "none before
            // that time" and "none at all".
            throw new NotFoundException(pointInTime.HasValue ? Errors.Forest_NoBackupPointInTime : Errors.Forest_NoForestBackups, forestName);
        }

        return backup;
    }

    /// <summary>
    /// Sorting by backupDateTime descending and taking the first match gives the newest backup;
    /// returns null when nothing matches.
    /// </summary>
    private async Task<backupSet?> SearchBackupAsync(string filter)
    {
        var queryOptions = new QueryOption[]
        {
            new FilterOption(filter),
            new OrderOption(nameof(backupSet.backupDateTime), false)
        };

        return await this.requestService.SearchFirstAsync<backupSet>(GraphPath.BackupSets, options: queryOptions);
    }

    private static string EscapeLiteral(string? value)
    {
        // Single quotes are doubled, e.g. O'Brien becomes O''Brien; null becomes an empty string,
        // so the filter then compares against ''.
        return value?.Replace("'", "''") ?? string.Empty;
    }
}
