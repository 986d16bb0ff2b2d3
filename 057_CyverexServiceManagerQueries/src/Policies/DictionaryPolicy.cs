/*
 * Keeps dictionary collections (initiators, target objects, target locations, target types,
 * modified properties) up to date. It does this from created or updated history records and risk
 * alerts by making sure every name they mention exists as a dictionary entry. Each name goes
 * through UpdateDictionaryAsync. It first checks a per-dictionary, case-insensitive in-memory name
 * cache, which is loaded from the whole dictionary on first use and guarded by a lock on the cache
 * map. It then queries the store for the names still missing and batch-creates the rest.
 * Checkpoint updates and an "update" action on the dictionary root are passed straight to the
 * dictionary service. Failures while maintaining a dictionary are logged as warnings and not
 * rethrown.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Queries.Policies
{
    /// <summary>
    /// Maintains cyverex.graph.* dictionaries based on History records.
    /// </summary>
    internal sealed class DictionaryPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Entity types are resolved once here and later compared to request.EntityType with ==,
        /// which is reference equality on the interface, so derived types do not match.
        /// </summary>
        private readonly IEdmEntityType rootType;
        private readonly IEdmEntityType recordType;
        private readonly IEdmEntityType threatType;
        private readonly IEdmEntityType checkpointType;
        private readonly IDictionaryService dictionaryService;
        private readonly IRequestService requestService;
        /// <summary>
        /// Maps a dictionary name to the set of names known to exist in it; each inner set is
        /// created with OrdinalIgnoreCase, and every read or write happens inside lock
        /// (dictionaryCache).
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> dictionaryCache;
        private readonly IDisplayTypes displayTypes;
        private readonly IAnnotationHelper annotationHelper;

        public DictionaryPolicy(ILog logger, ISchema schema, IDisplayTypes displayTypes, IAnnotationHelper annotationHelper, IRequestService requestService, IDictionaryService dictionaryService)
            : base(logger: logger, type: PolicyType.Event, policyId: BuiltinPolicyId.Dicitionaries)
        {
            this.requestService = requestService;
            this.dictionaryService = dictionaryService;
            this.displayTypes = displayTypes;
            this.annotationHelper = annotationHelper;
            recordType = schema.GetEntityType("cyverex.graph.historyRecord");
            threatType = schema.GetEntityType("cyverex.graph.riskAlert");
            rootType = schema.GetEntityType("cyverex.graph.dictionaryRoot");
            checkpointType = schema.GetEntityType("cyverex.graph.checkpoint");
            dictionaryCache = new Dictionary<string, HashSet<string>>();
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            // Records and alerts use different property layouts, so each type has its own
            // extraction path; other entity types are ignored.
            if (request.EntityType == recordType)
            {
                await UpdateRecordDictionariesAsync(request.Item);
            }
            else if (request.EntityType == threatType)
            {
                await UpdateAlertDictionariesAsync(request.Item);
            }
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            // Only whole-entity updates carry an Item to read from; other modify request kinds
            // fall through without any work.
            if (request is UpdateEntityRequest updateReq)
            {
                if (request.EntityType == recordType)
                {
                    await UpdateRecordDictionariesAsync(updateReq.Item);
                }
                else if (request.EntityType == threatType)
                {
                    await UpdateAlertDictionariesAsync(updateReq.Item);
                }
                else if (request.EntityType == checkpointType)
                {
                    GraphObject checkpoint = updateReq.Item;
                    // A missing collectionCount reads as 0 and a missing entityType as empty, so
                    // the location refresh runs only when both values are present and match.
                    if (checkpoint.Get<long>("collectionCount", 0) == 1 &&
                        "microsoft.ad.directoryObject".Equals(checkpoint.Get<string>("entityType", string.Empty), StringComparison.OrdinalIgnoreCase))
                    {
                        string managedSystemId = checkpoint.Get<string>("managedSystemId", string.Empty);
                        // Without a managed system id there is nothing to scope the refresh to, so
                        // it is skipped.
                        if (!string.IsNullOrEmpty(managedSystemId))
                        {
                            await dictionaryService.UpdateLocationsAsync(managedSystemId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletions leave existing dictionary entries in place.
        /// </summary>
        public override Task PostDeleteAsync(DeleteRequest request)
        {
            return Task.CompletedTask;
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            if (request.EntityType == rootType &&
                request.Action == "update")
            {
                await dictionaryService.UpdateAsync();
                // The handler id is set only after UpdateAsync completes; if it throws, the
                // exception propagates and the request is not marked as handled by this policy.
                request.SetHandlerId(base.Id);
            }
        }

        private async Task UpdateRecordDictionariesAsync(GraphObject item)
        {
            // The raw property value is passed on, so it may be a single string or a string
            // collection; any other value type leads to no change.
            await UpdateSimpleDictionaryAsync(item, "initiatorName", "initiators");
            await UpdateSimpleDictionaryAsync(item, "targetObjectName", "targetObjects");

            // Names and ids are parallel lists, and ids are attached only when both lists have the
            // same length (see UpdateLocationsAsync).
            IEnumerable<string>? targetObjectLocations = item.Get<IEnumerable<string>>("targetObjectLocations");
            IEnumerable<string>? targetObjectLocationIds = item.Get<IEnumerable<string>>("targetObjectLocationIds");
            string type = item.GetNestedType();

            await UpdateLocationsAsync(targetObjectLocations, targetObjectLocationIds, type);

            await UpdateTypesAsync(type);

            string[]? modifiedProperties = item.GetModifiedProps();
            // Modified properties are recorded only when the record's type is known, because the
            // type goes into declaringType and into the display lookup.
            if (!string.IsNullOrEmpty(type) && modifiedProperties != null && modifiedProperties.Any())
            {
                foreach (string name in modifiedProperties.Where(a => !string.IsNullOrEmpty(a)))
                {
                    string? propDisplay = annotationHelper.GetDisplayName(type, name) ?? DisplayNameHelper.Beautify(name);
                    // For example, if the display name of "lastLogon" resolves to "Last Logon",
                    // the stored value is "Last Logon (lastLogon)"; if it resolves to empty, the
                    // bare name is used.
                    string value = string.IsNullOrEmpty(propDisplay) ? name : $"{propDisplay} ({name})";

                    GraphObject extraValues = new();
                    extraValues.Set("name", name);
                    extraValues.Set("declaringType", type);

                    // These entries are keyed by displayName rather than name, so both the cache
                    // check and the store lookup use the combined label.
                    await UpdateDictionaryAsync(value, "modifiedProperties", extraValues, "displayName");
                }
            }
        }

        private async Task UpdateAlertDictionariesAsync(GraphObject item)
        {
            // Alerts without a target object contribute nothing to any dictionary.
            softLink? target = item.Get<softLink>("targetObject");
            if (target == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(target.objectName))
            {
                await UpdateDictionaryAsync(target.objectName, "targetObjects");
            }

            IEnumerable<string>? targetObjectLocations = item.Get<IEnumerable<string>>("targetObjectLocations");
            string? type = target.linkType;

            // Alerts carry no location ids, so the empty sequence makes takeId false for every
            // non-empty name list.
            await UpdateLocationsAsync(targetObjectLocations, Enumerable.Empty<string>(), type);

            await UpdateTypesAsync(type);
        }

        private async Task UpdateLocationsAsync(IEnumerable<string>? locationNames, IEnumerable<string>? locationIds, string? targetType)
        {
            // A null or empty name list adds nothing.
            if (locationNames == null || !locationNames.Any())
            {
                return;
            }

            int? locationIdsCount = locationIds?.Count();
            // A null ids list gives a null count, which never equals the names count; for example,
            // 3 names with 2 ids also gives false, and no ids are attached.
            bool takeId = locationIdsCount == locationNames.Count();
            int count = locationNames.Count();
            for (int locationIdx = 0; locationIdx < count; locationIdx++)
            {
                string? locationId = takeId ? locationIds?.ElementAt(locationIdx) : null;
                string locationName = locationNames.ElementAt(locationIdx);
                // Empty names are skipped, but the index still advances, so the remaining ids stay
                // aligned with their names.
                if (!string.IsNullOrEmpty(locationName))
                {
                    GraphObject extraValues = new();
                    if (!string.IsNullOrEmpty(locationId))
                    {
                        extraValues.Set("id", locationId);
                    }

                    (string locationType, int displayOrder) = LocationHelper.DetectType(locationName, targetType);
                    // The location type and display order come from LocationHelper.DetectType on
                    // the name and the target type, and they are stored on each new entry.
                    extraValues.Set("locationType", locationType);
                    extraValues.Set("displayOrder", displayOrder);

                    await UpdateDictionaryAsync(locationName, "targetLocations", extraValues);
                }
            }
        }

        private async Task UpdateTypesAsync(string? type)
        {
            // Without a type there is no key to record.
            if (string.IsNullOrEmpty(type))
            {
                return;
            }

            string displayType = displayTypes.GetDisplayType(type);
            // The raw type is the key, and the display label is stored in displayName; for
            // example, a display type "User" gives "User (<type>)".
            string value = string.IsNullOrEmpty(displayType) ? type : $"{displayType} ({type})";
            GraphObject extraValues = new();
            extraValues.Set("displayName", value);

            await UpdateDictionaryAsync(type, "targetTypes", extraValues);
        }

        private Task UpdateSimpleDictionaryAsync(GraphObject entity, string keyProperty, string dictionary)
        {
            // A null property value means nothing to record.
            object? nameValue = entity.Get(keyProperty);
            if (nameValue == null)
            {
                return Task.CompletedTask;
            }

            return UpdateDictionaryAsync(nameValue, dictionary);
        }

        /// <summary>
        /// Runs in three stages: drop names the cache already has, drop names the store already
        /// has, then batch-create the rest with extraValues merged in and add them to the cache.
        /// majorPropName selects the key property used at every stage.
        /// </summary>
        private async Task UpdateDictionaryAsync(object keyValue, string dictionary, GraphObject? extraValues = null, string majorPropName = "name")
        {
            try
            {
                // A keyValue that is neither a string nor a string collection leaves this empty
                // and returns at the next check.
                IEnumerable<string> missingNames = Enumerable.Empty<string>();
                if (keyValue is string name)
                {
                    missingNames = await GetMissingCacheNamesAsync(dictionary, majorPropName, name);
                }
                else if (keyValue is IEnumerable<string> names)
                {
                    // The names are converted to an array so they can be passed to the params
                    // parameter.
                    missingNames = await GetMissingCacheNamesAsync(dictionary, majorPropName, names as string[] ?? names.ToArray());
                }

                if (!missingNames.Any())
                {
                    // Cache contains the required name.
                    return;
                }

                string dictionaryPath = GraphPath.Build("dictionary", dictionary);
                // This builds an OData filter such as "name eq 'a' or name eq 'b'", with each
                // value escaped by UriHelper.EscapeValue.
                var orClause = string.Join(" or ", missingNames.Select(n => $"{majorPropName} eq '{UriHelper.EscapeValue(n)}'"));
                var option = new QueryOption[]
                {
                    new FilterOption(orClause)
                };
                List<GraphObject> found = await requestService.SearchAllAsync(dictionaryPath, new string[] { majorPropName }, option);
                // Keep only the returned missing names
                missingNames = missingNames
                    .Where(n => !found.Any(f => string.Equals(f.Get<string?>(majorPropName), n, StringComparison.OrdinalIgnoreCase)))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (!missingNames.Any())
                {
                    // Found in the database.
                    return;
                }

                // If not found in the database, create them.
                GraphObject[] items = missingNames.Select(nameValue =>
                {
                    GraphObject item = new();
                    item.Set(majorPropName, nameValue);
                    if (extraValues != null)
                    {
                        item.Merge(extraValues);
                    }
                    return item;
                }).ToArray();
                if (items.Any())
                {
                    await requestService.BatchCreateNoResponseAsync(dictionaryPath, items);
                    // Only names created here are added to the cache; names found in the store at
                    // the previous step are not added by this call.
                    AddCacheNames(dictionary, missingNames);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not passed to the caller, so a failed dictionary
                // update does not fail the triggering create or update handler.
                logger.Warn($"Failed to update dictionary {dictionary}.", ex);
            }
        }

        /// <summary>
        /// Must be called while holding the lock on dictionaryCache; it creates a missing set and
        /// reports IsNew as true only for the call that created it.
        /// </summary>
        private (HashSet<string> Cache, bool IsNew) GetDictionaryCache(string dictionary)
        {
            bool isNew = false;
            dictionaryCache.TryGetValue(dictionary, out var cache);
            if (cache == null)
            {
                cache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                dictionaryCache.TryAdd(dictionary, cache);
                isNew = true;
            }
            return (cache, isNew);
        }

        private async Task<IEnumerable<string>> GetMissingCacheNamesAsync(string dictionary, string majorKeyName, params string[] newNames)
        {
            // A null or empty input means there is nothing to check.
            if (newNames == null || !newNames.Any())
            {
                return Enumerable.Empty<string>();
            }

            // Fetch cache info and fill if not found or there are missing names.
            lock (dictionaryCache)
            {
                (HashSet<string> cache, bool isNew) = GetDictionaryCache(dictionary);
                // After the first call for a dictionary, the cache is used as it stands, even
                // while that first call is still loading names from the store.
                if (!isNew)
                {
                    // Quickly return if cache contains all the required names.
                    return newNames.Where(a => !cache.Contains(a)).ToArray();
                }
            }

            // Cache was new, collect the names now fro the database.
            string dictionaryPath = GraphPath.Build("dictionary", dictionary);
            // The first call for a dictionary loads every entry's name from the store so that
            // later calls can be answered from memory.
            List<GraphObject> existingItems = await requestService.SearchAllAsync(dictionaryPath, new string[] { majorKeyName });
            HashSet<string> existingNames = existingItems
                .Select(a => a.GetName())
                .Where(a => a != null)!
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // An empty store leaves the cache empty, so every requested name is treated as
            // missing.
            if (!existingNames.Any())
            {
                // Nothing found in the database.
                return newNames;
            }

            // Update cache with the fresh information.
            lock (dictionaryCache)
            {
                (HashSet<string> cache, _) = GetDictionaryCache(dictionary);
                // Loaded names are merged into the current set rather than replacing it, so names
                // added by other calls in the meantime are kept.
                cache.UnionWith(existingNames);
                return newNames.Where(a => !cache.Contains(a)).ToArray();
            }
        }

        private void AddCacheNames(string dictionary, IEnumerable<string>? newNames)
        {
            // A null or empty sequence leaves the cache unchanged.
            if (newNames?.Any() != true)
            {
                return;
            }

            lock (dictionaryCache)
            {
                (HashSet<string> cache, bool isNew) = GetDictionaryCache(dictionary);
                cache.UnionWith(newNames);
            }
        }
    }
}
