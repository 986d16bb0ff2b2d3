/*
 * Rebuilds the lookup tables the query layer reads: target object names, initiators, modified
 * properties, object types and locations. Values come from distinct columns of the HistoryRecords
 * and Alerts tables and from directory objects fetched through the request service. The data copy
 * service then writes them into the matching target tables. UpdateAsync runs the steps in a fixed
 * order, and each step catches and logs its own failure so the rest still run. Locations are
 * merged into one case-insensitive map keyed by path, where the first source to add a path wins.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Ensure.That;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.Queries;

public class DictionaryService : IDictionaryService
{
    private readonly ILog logger;
    private readonly IDataCopyService copyService;
    private readonly IDisplayTypes displayTypes;
    private readonly IAnnotationHelper annotationHelper;
    private readonly IDatabaseCommands databaseCommands;
    private readonly ISchemaIdGenerator schemaIdGenerator;
    private readonly IRequestService requestService;
    private readonly IDistinguishedNameParser distinguishedNameParser;


    public DictionaryService(ILog logger, IDataCopyService copyService, ISchemaIdGenerator schemaIdGenerator, IDatabaseCommands databaseCommands,
        IRequestService requestService, IDistinguishedNameParser distinguishedNameParser, IAnnotationHelper annotationHelper, IDisplayTypes displayTypes)
    {
        this.logger = logger;
        this.copyService = copyService;
        this.displayTypes = displayTypes;
        this.annotationHelper = annotationHelper;
        this.databaseCommands = databaseCommands;
        this.schemaIdGenerator = schemaIdGenerator;
        this.requestService = requestService;
        this.distinguishedNameParser = distinguishedNameParser;
    }


    /// <summary>
    /// Runs every rebuild step in turn; each Copy method swallows its own exceptions, so a failing
    /// step only logs a warning and the next one still runs. Locations run last and with
    /// cleanTarget true, so the Locations table is emptied before the reload.
    /// </summary>
    public async Task UpdateAsync()
    {
        logger.Warn("Updating dictionaries");
        await CopyTargetNamesAsync();
        await CopyInitiatorsAsync();
        await CopyPropertiesAsync();
        await CopyTypesAsync();
        await CopyLocationsAsync(true);
    }

    /// <summary>
    /// Loads only the directory locations of one managed system and copies them without cleaning
    /// the target, so rows already in Locations are not removed first. Any failure, including the
    /// exception GetDirectoryLocationsAsync rethrows, is logged and swallowed.
    /// </summary>
    public async Task UpdateLocationsAsync(string managedSystemId)
    {
        try
        {
            // Keys compare case-insensitively, so "Corp/Sales" and "corp/sales" merge into one
            // entry, and the first one added keeps its name and type.
            var collectedLocations = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

            await GetDirectoryLocationsAsync(collectedLocations, managedSystemId);

            foreach (var collected in collectedLocations.Values)
            {
                // Entries with no parsable id (a directory object whose originalId is not a Guid)
                // get a random Guid here, so that id differs on every rebuild.
                if (!collected.TryGetValue("id", out var value) || value == null)
                {
                    collected.TryAdd("id", Guid.NewGuid());
                }
            }
            await copyService.CopyAsync(collectedLocations.Values, "Locations", [
                "name",
                "id",
                "locationType",
                "displayOrder"
            ]);
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to update AD locations. System: " + managedSystemId, ex);
        }
    }

    /// <summary>
    /// Collects directory locations first and record locations second; both skip paths already in
    /// the map, so a directory entry wins over a record entry with the same path.
    /// </summary>
    private async Task CopyLocationsAsync(bool cleanTarget)
    {
        try
        {
            logger.Warn("Updating location dictionary");

            var collectedLocations = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);


            // This call rethrows on failure, which skips the record collection and the clean
            // below, so a directory error leaves the existing Locations table untouched.
            await GetDirectoryLocationsAsync(collectedLocations);

            await CollectRecordLocationsAsync(collectedLocations);

            // Cleaning happens only after collection has finished, so the table is not emptied
            // when gathering fails.
            if (cleanTarget)
            {
                await copyService.CleanTargetAsync(null, "Locations");
            }

            foreach (var collected in collectedLocations.Values)
            {
                if (!collected.TryGetValue("id", out var value) || value == null)
                {
                    collected.TryAdd("id", Guid.NewGuid());
                }
            }
            await copyService.CopyAsync(collectedLocations.Values, "Locations", [
                "name",
                "id",
                "locationType",
                "displayOrder"
            ]);
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to update location dictionary", ex);
        }
    }

    /// <summary>
    /// Each row carries a JSON string array of location paths and, for HistoryRecords, a parallel
    /// JSON array of ids; the Alerts branch supplies NULL ids and uses targetObjectType as the
    /// nested type. Errors are logged and swallowed, so locations gathered before a bad row are
    /// still copied.
    /// </summary>
    private async Task CollectRecordLocationsAsync(Dictionary<string, Dictionary<string, object>> collectedLocations)
    {
        try
        {
            logger.Warn("Collecting CH locations");

            var commandText = """
                    SELECT DISTINCT targetObjectLocations, targetObjectLocationIds, nestedType
                    FROM HistoryRecords WHERE targetObjectLocations IS NOT NULL AND targetObjectLocations != ''
                    UNION ALL
                    SELECT DISTINCT targetObjectLocations, NULL as targetObjectLocationIds, targetObjectType as nestedType 
                    FROM Alerts WHERE targetObjectLocations IS NOT NULL AND targetObjectLocations != ''
                    """;


            var rows = await databaseCommands.CreateQueryRequest().QueryAsync(new Query()
            {
                CommandText = commandText,
                TargetName = "HistoryRecords"
            });

            foreach (var row in rows)
            {
                row.TryGetValue("targetObjectLocationIds", out var locationIdsValue);
                row.TryGetValue("targetObjectLocations", out var locationValue);
                row.TryGetValue("nestedType", out var nestedTypeValue);
                if (locationValue is string)
                {
                    // Rows without a string nested type are skipped entirely, even when they have
                    // locations.
                    if (nestedTypeValue is string nestedType)
                    {
                        var locations = JsonConvert.DeserializeObject<string[]>((locationValue as string)!);
                        if (locations.Any())
                        {
                            var locationIds = locationIdsValue is string valueStr ? JsonConvert.DeserializeObject<string[]>(valueStr!) : null;
                            // Ids are used only when both arrays have the same length, because
                            // they are matched by index; with locations ["a","b"] and ids ["g1"]
                            // the counts differ, so neither location gets an id here. With no ids,
                            // the int? count is null and the comparison is false.
                            var hasLocationIds = locations.Count() == locationIds?.Count();

                            for (int i = 0; i < locations.Count(); i++)
                            {
                                var location = locations.ElementAt(i);
                                // The first row that names a path decides its type, display order
                                // and id; later rows with the same path are ignored.
                                if (string.IsNullOrEmpty(location) || collectedLocations.ContainsKey(location))
                                    continue;
                                var collected = new Dictionary<string, object>();
                                if (collectedLocations.TryAdd(location, collected))
                                {

                                    var (locationType, displayOrder) = LocationHelper.DetectType(location, nestedType);
                                    collected.Add("name", location);
                                    collected.Add("locationType", locationType);
                                    collected.Add("displayOrder", displayOrder);
                                    if (hasLocationIds)
                                    {
                                        var locationId = locationIds!.ElementAt(i);
                                        // An empty or non-Guid id leaves the entry without one,
                                        // and the caller assigns a random Guid later.
                                        if (!string.IsNullOrEmpty(locationId) && Guid.TryParse(locationId, out var guidId))
                                        {
                                            collected.Add("id", guidId);
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to collect CH locations", ex);
        }
    }

    /// <summary>
    /// Searches the history graph for non-deleted, managed, non-advanced-view organizational units,
    /// domains, containers and configuration objects. It adds one location entry per object whose
    /// path is not yet in the map. Unlike the other collectors it rethrows after logging, so
    /// callers decide whether the failure aborts their work.
    /// </summary>
    private async Task GetDirectoryLocationsAsync(Dictionary<string, Dictionary<string, object>> collectedLocations, string managedSystemId = null)
    {
        try
        {
            var filter = @"(objectType eq 'microsoft.ad.organizationalUnit' or objectType eq 'microsoft.ad.domainDNS' or objectType eq 'microsoft.ad.container' or objectType eq 'microsoft.ad.configuration') and deletedDateTime eq null and (showInAdvancedViewOnly eq false or showInAdvancedViewOnly eq null) and (unmanaged eq false or unmanaged eq null)";
            if (!string.IsNullOrEmpty(managedSystemId))
            {
                // Single quotes in the id are doubled so the value stays inside the quoted
                // literal, for example O'Brien becomes 'O''Brien'.
                filter += $" and {nameof(managedSystemId)} eq '{managedSystemId.Replace("'", "''")}'";
            }
           
            var basePath = GraphPath.Build("history", "microsoft.ad.directoryObject");

            var result = await requestService.SearchAllAsync(basePath,
                new[] { "originalId", "objectLocations", "name", "objectType", "distinguishedName" },
                new[] { new FilterOption(filter) }, ExecutionFlow.All, null);

            logger.Info($"Collected {result.Count}  AD locations");
            foreach (var item in result)
            {
                var name = item.GetName();
                if (!string.IsNullOrEmpty(name))
                {
                    // The parent path comes from the first objectLocations entry and falls back to
                    // parsing the distinguished name; objects with neither are skipped.
                    var objectLocation = item.GetAsGraphCollection("objectLocations")?.FirstOrDefault()?.GetObjectName();
                    if (string.IsNullOrEmpty(objectLocation))
                    {
                        var distinguishedName = item.Get<string>("distinguishedName", null);
                        if (string.IsNullOrEmpty(distinguishedName)) continue;
                        objectLocation = distinguishedNameParser.GetObjectLocation(distinguishedName);
                    }
                    // When the parent path already begins with the object's own name and ends in a
                    // slash, slashes are trimmed from both ends, so name "corp.local" with path
                    // "corp.local/" becomes "corp.local".
                    if (objectLocation.EndsWith("/") && objectLocation.StartsWith(name))
                    {
                        objectLocation = objectLocation.Trim('/');
                    }
                    var objectType = item.GetObjectType();
                    var displayOrder = 100;
                    string? location = null;
                    // Domain and configuration objects use the parent path itself and display
                    // order 0, so they sort ahead of other types at 100. Other types append their
                    // name, so parent "corp.local" and name "Sales" give "corp.local/Sales".
                    if (objectType.IsAnyOf("microsoft.ad.domainDNS", "microsoft.ad.configuration"))
                    {
                        location = objectLocation;
                        displayOrder = 0;
                    }
                    else
                    {
                        location = objectLocation + "/" + name;
                    }
                    var collected = new Dictionary<string, object>();
                    if (collectedLocations.TryAdd(location, collected))
                    {
                        collected.Add("name", location);
                        collected.Add("locationType", objectType ?? "microsoft.ad.directoryObject");
                        collected.Add("displayOrder", displayOrder);
                        // A non-Guid originalId leaves the entry without an id, which the caller
                        // then fills.
                        if (Guid.TryParse(item.GetOriginalId(), out var guidId))
                        {
                            collected.Add("id", guidId);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to get AD locations", ex);
            throw;
        }
    }


    /// <summary>
    /// Gathers distinct nested type names from HistoryRecords and appends stored ObjectTypes rows
    /// whose name is not among them, so previously known types survive even when no history
    /// mentions them. It then sets display names and schema-derived ids, empties ObjectTypes and
    /// writes the merged list back.
    /// </summary>
    private async Task CopyTypesAsync()
    {
        try
        {
            logger.Warn("Updating object type dictionary");
            var queryRequest = databaseCommands.CreateQueryRequest();
            var commandText =
                """
                 SELECT DISTINCT * FROM (
                        SELECT DISTINCT nestedType as name FROM [dbo].HistoryRecords WHERE nestedType IS NOT NULL AND nestedType != ''
                        UNION ALL
                        SELECT DISTINCT nestedType as name FROM [dbo].HistoryRecords WHERE nestedType IS NOT NULL AND nestedType != ''
                        ) AS Combined  ORDER BY Name
                """;

            var viewTypes = await queryRequest.QueryAsync(new Query() { CommandText = commandText, TargetName = "Other" });
            // This query starts before the loop and is awaited by the foreach; both queries share
            // one query request object.
            var queryObjectTypes = queryRequest.QueryAsync(new Query()
            {
                CommandText = "SELECT DISTINCT name, displayName, id FROM ObjectTypes",
                TargetName = "ObjectTypes",
            });
            foreach (var existingType in await queryObjectTypes)
            {
                var existingTypeName = GetName(existingType);
                // Name comparison here is ordinal and case-sensitive, unlike the location and
                // property maps, so names differing only in case are both kept.
                if (existingTypeName != null && !viewTypes.Any(a => GetName(a) == existingTypeName))
                {
                    viewTypes = viewTypes.Append(existingType);
                }
            }
            
            foreach (var type in viewTypes)
            {
                var typeName = GetName(type);
                if (typeName != null)
                {
                    var displayTypeName = displayTypes.GetDisplayType(typeName);
                    // A type with a known display type becomes "Display (name)", and one without
                    // keeps its bare name.
                    var displayName = string.IsNullOrEmpty(displayTypeName) ? typeName : displayTypeName + " (" + typeName + ")";
                    // TryAdd leaves an existing displayName in place, so stored ObjectTypes rows
                    // keep theirs and only history-derived names get the computed one.
                    type.TryAdd("displayName", displayName);
                    if (Guid.TryParse(schemaIdGenerator.CreateStructTypeId(typeName), out var guidId))
                    {
                        // The generated id replaces any stored id when it parses as a Guid;
                        // otherwise a stored row keeps its own id and a history row stays without
                        // one.
                        type.Remove("id");
                        type.TryAdd("id", guidId);
                    }
                }
            }
            // Reaching this line means both queries succeeded, since an earlier exception jumps to
            // the catch and leaves the table as it was.
            await copyService.CleanTargetAsync(null, "ObjectTypes");
            await copyService.CopyAsync(viewTypes, "ObjectTypes", [
                "name",
                "displayName",
                "id"
            ]);
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to update type dictionary", ex);
        }
    }

    /// <summary>
    /// Copies distinct target names from HistoryRecords and then from Alerts into the same
    /// TargetObjects table. The extra true argument is passed only to the first call, so whatever
    /// it controls applies to the history load and not to the alert load.
    /// </summary>
    private async Task CopyTargetNamesAsync()
    {
        try
        {
            logger.Warn("Updating target object name dictionary");

            var commandText = "SELECT DISTINCT targetObjectName as name FROM [dbo].HistoryRecords WHERE targetObjectName IS NOT NULL AND targetObjectName != '' ORDER BY name";


            await copyService.CopyAsync(commandText, "TargetObjects", ["name"], true);

            var alertNamesCommand = "SELECT DISTINCT targetObjectName as name FROM [dbo].Alerts WHERE targetObjectName IS NOT NULL AND targetObjectName != '' ORDER BY name";



            await copyService.CopyAsync(alertNamesCommand, "TargetObjects", ["name"]);
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to update target object name dictionary", ex);
        }
    }

    private async Task CopyInitiatorsAsync()
    {
        try
        {
            logger.Warn("Updating initiators dictionary");
            var commandText = "SELECT DISTINCT initiatorName as name FROM HistoryRecords WHERE initiatorName IS NOT NULL AND initiatorName != ''ORDER BY name";
            // Two fixed entries from the resource messages are handed to the copy alongside the
            // queried initiator names.
            var emptyList = new[]
            {
                new Dictionary<string, object>() {{"name", Resources.Messages.Query_EmptyInitiator }},
                new Dictionary<string, object>() { {"name", Resources.Messages.Query_ExcludeServiceAccount } },
            };

            await copyService.CopyAsync(commandText, "Initiators", ["name"], true, emptyList);
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to update initiators dictionary", ex);
        }
    }

    /// <summary>
    /// OPENJSON splits each JSON modifiedProperties value into one row per element, and ISJSON
    /// skips rows whose value is not valid JSON. History-derived properties are collected before
    /// those already stored in ModifiedProperties, so for a shared display name the history entry
    /// is the one kept.
    /// </summary>
    private async Task CopyPropertiesAsync()
    {
        try
        {
            logger.Warn("Updating properties dictionary");

            var commandText = "SELECT DISTINCT SplittedProps.Value as name, nestedType FROM[dbo].HistoryRecords CROSS APPLY OPENJSON(modifiedProperties) SplittedProps WHERE ISJSON(modifiedProperties) = 1 ORDER BY name";

            var queryRequest = databaseCommands.CreateQueryRequest();
            var rows = await queryRequest.QueryAsync(new Query() { CommandText = commandText, TargetName = "HistoryRecords" });


            // Keyed by display name, case-insensitively, so the same property name under two
            // declaring types collapses to one entry when both produce the same display name.
            var collectedProps = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            
            CollectProperties(rows, "nestedType", ref collectedProps);
            
            //collect all known modified properties from database
            var rows2 = await queryRequest.QueryAsync(new Query() { CommandText = "SELECT DISTINCT name,  declaringType FROM ModifiedProperties", TargetName = "ModifiedProperties" });
            CollectProperties(rows2, "declaringType", ref collectedProps);
            
            await copyService.CleanTargetAsync(null, "ModifiedProperties");
            await copyService.CopyAsync(collectedProps.Values, "ModifiedProperties", [
                "name",
                "displayName",
                "declaringType"
            ]);
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to update properties dictionary", ex);
        }
    }

    /// <summary>
    /// Returns null for a missing column, a non-string value such as a number or DBNull, and an
    /// empty string, so callers need only one null check.
    /// </summary>
    private string GetRowStringValue(IDictionary<string, object> row, string columnName)
    {
        row.TryGetValue(columnName, out var rowValue);
        //we have to ignore empty values
        var result = rowValue as string;
        if (result == null || string.IsNullOrEmpty(result)) return null;
        return result;
    }
    private string? GetName(IDictionary<string, object> row)
    {
        return GetRowStringValue(row, "name");
    }
    
    /// <summary>
    /// Rows missing either the name or the declaring type are skipped. The display name comes from
    /// the annotation helper, falling back to a beautified form of the name, and is formatted
    /// "Pretty (name)"; for example "givenName" shown as "Given Name" becomes "Given Name
    /// (givenName)". The first row producing a given display name is kept and later ones are
    /// dropped.
    /// </summary>
    private void CollectProperties(IEnumerable<IDictionary<string, object>> rows, string objectTypeColumn, ref Dictionary<string, Dictionary<string, object>> collectedProps)
    {
        foreach (var row in rows)
        {
            var name = GetRowStringValue(row, "name");
            var objectType = GetRowStringValue(row, objectTypeColumn);
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(objectType))
            {
                var propDisplayName = annotationHelper.GetDisplayName(objectType, name) ?? DisplayNameHelper.Beautify(name);
                var displayName = string.IsNullOrEmpty(propDisplayName) ? name : propDisplayName + " (" + name + ")";
                if (!collectedProps.ContainsKey(displayName))
                {
                    var collected = new Dictionary<string, object>();
                    collected.Add("name", name);
                    collected.Add("displayName", displayName);
                    collected.Add("declaringType", objectType);
                    collectedProps.TryAdd(displayName, collected);
                }
            }
        }
    }
}
