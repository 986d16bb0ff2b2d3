/*
 * Reads forest and domain controller descriptions out of backup sets. A backup's metadata is its
 * plain JSON text or, when that is empty, its decompressed compressed payload, deserialized into
 * backupSetMetadata. BuildForestInfoFromBackup groups the listed controllers into domains. The
 * async GetForestInfoAsync then replaces each incomplete controller entry with fuller info, looked
 * for first in that controller's own backups and then in a domain backup. Exceptions thrown while
 * unpacking or converting metadata in the builders are logged as warnings and turned into null
 * results.
 */
using Cyverex.ServiceManager.Common.Compression;
using Cyverex.ServiceManager.Common.Contracts.Compression;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery;

/// <inheritdoc />
public class BackupMetadata : IBackupMetadata
{
    private readonly ILog logger;
    private readonly IJsonSerializer serializer;
    private readonly IBackupStorageService backupStorageService;
    /// <summary>
    /// Used only by the async path, to find backups by forest, domain or controller name and by
    /// point in time.
    /// </summary>
    private readonly IForestBackupLookup backupLookup;
    private readonly ICompressionService compressionService;


    /// <summary>
    /// Initialize <see cref="BackupMetadata"/>.
    /// </summary>
    /// <param name="logger"><see cref="ILog"/> instance.</param>
    /// <param name="serializer"><see cref="IJsonSerializer"/> instance.</param>
    /// <param name="compressionService"><see cref="ICompressionService"/> instance.</param>
    /// <param name="backupLookup"><see cref="IForestBackupLookup"/> instance.</param>
    /// <param name="backupStorageService"><see cref="IBackupStorageService"/> instance.</param>
    public BackupMetadata(ILog logger, IJsonSerializer serializer, ICompressionService compressionService, IForestBackupLookup backupLookup, IBackupStorageService backupStorageService)
    {
        this.logger = logger;
        this.serializer = serializer;
        this.backupStorageService = backupStorageService;
        this.backupLookup = backupLookup;
        this.compressionService = compressionService;
    }


    /// <inheritdoc />
    public Forest? GetForestFromBackup(backupSet backup)
    {
        return BuildForestInfoFromBackup(backup);
    }

    /// <inheritdoc />
    public async Task<Forest?> GetForestInfoAsync(string forestName, DateTime? pointInTime)
    {
        backupSet? backup;

        // Without a point in time the latest forest backup is used. A null backup from either
        // lookup flows on and yields a null forest.
        if (pointInTime.HasValue)
        {
            backup = await backupLookup.GetForestBackupAsync(forestName, pointInTime.Value);
        }
        else
        {
            backup = await backupLookup.GetLatestForestBackupAsync(forestName);
        }

        return await GetForestInfoAsync(backup);
    }

    /// <inheritdoc/>
    public async Task<Forest?> GetForestInfoAsync(backupSet? backup)
    {
        var forest = BuildForestInfoFromBackup(backup);

        // A non-null forest means the backup had metadata, so the loop below can dereference
        // backup safely; forests without domains need no enrichment.
        if (forest == null || forest.Domains?.Any() != true)
            return forest;

        foreach (var domain in forest.Domains)
        {
            var dcs = new List<DomainController>();

            foreach (var dc in domain.Controllers)
            {
                // Entries that are already complete are kept as they are, with no lookups.
                if (dc.IsCompleteInfo())
                {
                    dcs.Add(dc);
                    continue;
                }

                backupSet? prevBackup = null;

                // The controller's own latest backup taken before the forest backup's time is
                // preferred. If the forest backup has no timestamp, or no such backup exists, the
                // controller's latest backup of any time is used instead.
                if (backup.backupDateTime != null)
                {
                    prevBackup = await backupLookup.GetLatestBackupBeforePointAsync(dc.Name, storageType: null, pointInTime: backup.backupDateTime.Value);
                }

                if (prevBackup == null)
                {
                    prevBackup = await backupLookup.GetLatestBackupAsync(dc.Name);
                }

                DomainController? dcInfo = null;

                if (prevBackup != null)
                {
                    dcInfo = GetControllerInfo(prevBackup);
                }

                // If the controller's own backup gives nothing complete, the domain backup at the
                // same time (or the latest one) is searched for this controller by name.
                if (dcInfo == null || !dcInfo.IsCompleteInfo())
                {
                    var domainBackup = await backupLookup.GetDomainBackupAsync(domain.Name, backup.backupDateTime);

                    if (domainBackup == null)
                    {
                        domainBackup = await backupLookup.GetLatestBackupAsync(domain.Name);
                    }

                    if (domainBackup != null)
                    {
                        dcInfo = GetControllerInfo(domainBackup, dc.Name);
                    }
                }

                if (dcInfo?.IsCompleteInfo() == true)
                {
                    dcs.Add(dcInfo);
                    continue;
                }

                // When no complete info is found, the original entry is kept, so each domain keeps
                // the same number of controllers.
                dcs.Add(dc);
            }

            // The forest returned by the builder is changed in place.
            domain.Controllers = dcs;
        }

        return forest;
    }

    /// <inheritdoc/>
    public DomainController? GetControllerInfo(backupSet backup)
    {
        try
        {
            var backupMeta = UnpackBackupMetadata(backup);


            // Uses hostInfo, the host described by the backup itself, not the controllers list.
            return backupMeta?.hostInfo?.ConvertHostInfo();
        }
        catch (Exception e)
        {
            logger.Warn($"Failed to build DC info from backup {backup}", e);
        }
        return null;
    }

    /// <inheritdoc />
    public backupSetMetadata? UnpackBackupMetadata(backupSet backup)
    {
        if (backup == null)
            return null;

        // Both forms empty means there is nothing to parse.
        if (string.IsNullOrEmpty(backup.metadata) &&
            backup.compressedMetadata == null)
        {
            return null;
        }

        // Plain metadata takes precedence; compressed metadata is read only when the plain text is
        // null or empty.
        if (string.IsNullOrEmpty(backup.metadata) &&
            backup.compressedMetadata != null)
        {
            //uncompress metadata
            var metadataStream = compressionService.Decompress(backup.compressedMetadata);
            var metadata = serializer.Deserialize<backupSetMetadata>(metadataStream);

            return metadata;
        }

        // Reached whenever plain metadata is non-empty, even if compressed metadata is also
        // present.
        return serializer.Deserialize<backupSetMetadata>(backup.metadata)!;
    }

    private Forest? BuildForestInfoFromBackup(backupSet? backup)
    {
        try
        {
            var backupMeta = UnpackBackupMetadata(backup);

            if (backupMeta?.controllers?.Any() == true)
            {
                var result = new Forest();

                // The forest name is the first non-empty forestName among the controllers, or null
                // if there is none.
                result.Name = backupMeta.controllers.Where(a=> !string.IsNullOrEmpty(a.forestName)).FirstOrDefault()?.forestName;

                // One Domain per distinct non-empty domainName, compared exactly. The flag is true
                // when that name equals the forest name. For example, controllers in "a.com",
                // "a.com" and "b.a.com" in forest "a.com" give two domains, and only "a.com" is
                // flagged.
                result.Domains = backupMeta.controllers.Where(a=> !string.IsNullOrEmpty(a.domainName)).DistinctBy(a=> a.domainName)
                    .Select(a=> new Domain(a.domainName, a.domainName == result.Name))
                    .ToArray();

                foreach (var domain in result.Domains)
                {
                    // Controllers are matched to their domain ignoring case, and entries whose
                    // conversion returns null are dropped.
                    domain.Controllers = backupMeta.controllers.Where(a=> a != null && domain.Name.Equals(a.domainName, StringComparison.OrdinalIgnoreCase))
                        .Select(a=> a.ConvertHostInfo())
                        .Where(a => a != null)
                        .ToArray();
                }

                // A forest is returned only when the metadata lists at least one controller;
                // otherwise the result is null.
                return result;
            }
        }
        catch (Exception e)
        {
            logger.Warn($"Failed to build forest info from backup {backup}", e);
        }
        return null;
    }

    private DomainController? GetControllerInfo(backupSet backup, string dcName)
    {
        try
        {
            var backupMeta = UnpackBackupMetadata(backup);
            // Takes the first controller whose dcInfo name matches dcName ignoring case; entries
            // without dcInfo never match.
            var dc = backupMeta?.controllers?.FirstOrDefault(a => string.Equals(a.dcInfo?.name, dcName, StringComparison.OrdinalIgnoreCase));

            return dc?.ConvertHostInfo();
        }
        catch (Exception e)
        {
            logger.Warn($"Failed to build forest info from backup {backup}", e);
        }
        return null;
    }
}
