/*
 * Decides whether a history record should be tagged with the shared "Restore"/"Disabled" category.
 * Updates are tagged when their initiator SID belongs to a domain controller; controller SIDs are
 * gathered from every domain and cached for 30 minutes. Creations are tagged using entity-type and
 * per-property restore annotations. A modification that only recycles an object is also tagged,
 * when that managed system has the AD recycle bin enabled; that setting is cached per managed
 * system id for the life of this instance. When a record is not tagged, updates get null and
 * creations get an empty array.
 */
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using log4net;

using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup.Restore;

internal sealed class RecordCategorizer : IRecordCategorizer
{
    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly IAnnotationLookup annotationLookup;
    private readonly IRequestService requestService;
    private readonly ILinkLookupService linkLookupService;
    /// <summary>
    /// Maps managed system id to whether its recycle bin is enabled. Entries are added and never
    /// removed here.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> recycleBinEnabled;
    private readonly ICacheService cacheService;

    public RecordCategorizer(
        ISchema schema,
        ICacheService cacheService,
        IAnnotationLookup annotationLookup,
        ILinkLookupService linkLookupService,
        IRequestService requestService,
        ILog logger)
    {
        this.schema = schema;
        this.logger = logger;
        this.annotationLookup = annotationLookup;
        this.requestService = requestService;
        this.linkLookupService = linkLookupService;
        this.cacheService = cacheService;
        this.recycleBinEnabled = new ConcurrentDictionary<string, bool>();
    }

    /// <summary>
    ///     Return the categories for the specified update.
    /// </summary>
    public async Task<IEnumerable<objectCategory>?> GetUpdateCategoriesAsync(IRequestPath recordPath, GraphObject? update)
    {
        // is this restore?
        var initiator = update?.Get<string>(Constants.HistoryRecordProps.InitiatorId);
        // Only initiators starting with the case-sensitive "S-" trigger the controller lookup. Any
        // other initiator returns null without touching the cache.
        if (initiator?.StartsWith("S-") == true)
        {
            var controllerSids = await GetControllerSidsAsync();
            if (controllerSids.Contains(initiator))
            {
                return restoreCategory;
            }
        }

        return null;
    }

    /// <summary>
    ///     Return the categories for the specified update creation.
    /// </summary>
    public async Task<IEnumerable<objectCategory>> GetCreationCategoriesAsync(GraphObject record)
    {
        // find the entityType
        var entityType = schema.GetEntityType(record.GetNestedType());
        // A record whose nested type is not in the schema gets no category.
        if (entityType == null)
            return Array.Empty<objectCategory>();

        // deletions and adds will carry all properties, so we just check the object annotations
        var changeType = record.GetChangeType();
        var shouldRestore = false;
        // For deletions, the deletion-specific annotation is checked first. If it is not set, the
        // general restore-disabled check below still applies.
        if (changeType is objectChangeType.deleted or objectChangeType.ForceDelete)
        {
            // if deletion is disabled - check the deletion setting first
            shouldRestore = annotationLookup.IsRestoreDeletionDisabled(entityType);
        }

        if (!shouldRestore)
        {
            // if restore is disabled - always be uncategorized
            shouldRestore = annotationLookup.IsRestoreDisabled(entityType);
        }

        // modify check property by property
        if (!shouldRestore && changeType == objectChangeType.modified)
        {
            var props = record.GetModifiedProps();
            // All() returns true on an empty set, so a modified record with no modified properties
            // is categorized.
            shouldRestore = props.All(p => IsDisabledProperty(entityType, p));

            // if object has been put to recycle bin, check whether the recycle bin is enabled
            if (!shouldRestore)
            {
                // The record counts as recycled only when isRecycled is among the modified
                // properties and its added value is true. Only then is the recycle-bin setting for
                // the record's managed system looked up.
                var isRecycled = props.Contains("isRecycled") && record.Get(Constants.HistoryRecordProps.MakeAdded("isRecycled"), false);
                if (isRecycled)
                    isRecycled = await IsAdRecycleBinEnabledAsync(record.GetManagedSystemId());
                shouldRestore = isRecycled;
            }
        }

        return shouldRestore
            ? restoreCategory
            : Array.Empty<objectCategory>();
    }

    /// <summary>
    ///     Get list of controller SIDs.
    /// </summary>
    public Task<IEnumerable<string>> GetControllerSidsAsync()
    {
        // The "cat_dcids" entry is sliding and also expires after 30 minutes. The returned set
        // compares SIDs ignoring case.
        return cacheService.GetOrAddSlideAsync<IEnumerable<string>>(
            "cat_dcids",
            async () =>
            {
                var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Only domain ids are fetched here, because the controllers are then read per
                // domain.
                foreach (var domain in await requestService.SearchAllAsync(GraphPath.Domains, new[] { Constants.PropName.Id }))
                {
                    // A domain whose controllers cannot be read is logged and skipped, and the
                    // other domains still contribute their SIDs.
                    try
                    {
                        string[] attributes = {
                            Constants.PropName.Name,
                            Constants.PropName.ComputerSid
                        };
                        var controllers = await requestService.SearchPageAsync(GraphPath.Build(GraphPath.Domains, domain.GetId(), "controllers"), attributes);
                        // Controllers without a computerSid are dropped, so the set never holds
                        // null.
                        result.UnionWith(controllers.Select(static a => a.Get<string?>(Constants.PropName.ComputerSid)).Where(static a => a != null)!);
                    }
                    catch (Exception exception)
                    {
                        logger.Warn($"Categorizer: failed to enum controllers. Domain: {domain}", exception);
                    }
                }

                return result;
            },
            TimeSpan.FromMinutes(30)); // in case slide doesn't work
    }

    /// <summary>
    /// The same static array instance is returned by both public methods whenever a record is
    /// categorized.
    /// </summary>
    private static readonly objectCategory[] restoreCategory = {
        new()
        {
            name = "Restore",
            value = "Disabled"
        }
    };

    /// <summary>
    /// A restore-disabled or computed property is disabled. A non-system property is restorable. A
    /// system property stays restorable if it has a synced property or is a back link, and is
    /// disabled otherwise.
    /// </summary>
    private bool IsDisabledProperty(IEdmEntityType entityType, string property)
    {
        if (annotationLookup.IsRestoreDisabled(entityType, property)
            || annotationLookup.IsComputed(entityType, property))
        {
            return true;
        }

        if (!annotationLookup.IsSystem(entityType, property))
            return false;

        // NOTE: need to consider back links with [SyncedProperty], can be backup enabled!
        // if there is a [SyncedProperty], can be backup enabled!
        if (annotationLookup.GetSyncedProperty(entityType, property) != null)
            return false;

        // if this is 'backward' reference, then we can restore it by forward updates
        var linkInfo = linkLookupService.GetLinkInfo(entityType.FullTypeName(), property);
        if (linkInfo is { IsBackLink: true })
            return false;

        return true;
    }

    private async Task<bool> IsAdRecycleBinEnabledAsync(string id)
    {
        // Two concurrent callers can both miss and both fetch; TryAdd keeps whichever value is
        // stored first.
        if (!recycleBinEnabled.TryGetValue(id, out var ena))
        {
            // A missing domain or a missing recycleBinEnabled value counts as false, and that
            // false is cached too.
            ena = (await requestService.TryGetAsync(new[] { GraphPath.Domains, id }, new[] { "recycleBinEnabled" }))?.Get("recycleBinEnabled", false) ?? false;

            recycleBinEnabled.TryAdd(id, ena);
        }

        return ena;
    }
}
