/*
 * Migrates stored saved queries so that older condition and ordering shapes match what the service
 * now expects. UpgradeAsync runs, in a fixed order, each migration whose version threshold the
 * current version is below. PostInitializeAsync runs the nested-type migration after
 * initialization, based on the schema version recorded at startup. Each migration searches saved
 * queries through the request service, edits them in memory and writes back only the changed
 * fields as a partial update, mostly through UpdateConditionsAsync. Errors are logged and not
 * rethrown, so a failed search or a bad query does not stop startup or the remaining migrations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Queries.Upgrade
{
    /// <summary>
    ///     Queries contracts upgrader.
    /// </summary>
    internal sealed class QueriesContractsUpgrader
        : IContractUpgrader, IInitializationTask
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IDisplayTypes displayTypes;
        private readonly ISchema schema;
        /// <summary>
        /// Supplies the schema version seen at startup, which PostInitializeAsync checks instead of
        /// a version passed by the caller.
        /// </summary>
        private readonly IDatabaseMetadata databaseMetadata;
        /// <summary>
        /// Derives, from a type name, the id that ProjectTargetType uses for both the soft link's
        /// id and its dictionary path.
        /// </summary>
        private readonly ISchemaIdGenerator schemaIdGenerator;

        public QueriesContractsUpgrader(IRequestService requestService, IDatabaseMetadata databaseMetadata, IDisplayTypes displayTypes, ISchema schema, ILog logger, ISchemaIdGenerator schemaIdGenerator)
        {
            this.logger = logger;
            this.schema = schema;
            this.requestService = requestService;
            this.displayTypes = displayTypes;
            this.schemaIdGenerator = schemaIdGenerator;
            this.databaseMetadata = databaseMetadata;
        }

        /// <inheritdoc />
        public bool IsMaintenanceCompatible => false;

        /// <summary>
        /// The checks are separate ifs, not else-ifs, so they accumulate. Version 100 runs the
        /// object-name, managed-system and default-order steps in that order; version 265 runs only
        /// the default-order step.
        /// </summary>
        public async Task UpgradeAsync(int currentVersion, int newVersion)
        {
            if (currentVersion < 178)
            {
                // FR 79848 - upgrade saved queries containing conditions for object name property
                await UpgradeObjectNameAsync();
            }

            if (currentVersion < 261)
            {
                // FR 81011 
                await UpgradeManagedSystemConditionAsync();
            }

            if (currentVersion < 269)
            {
                // FR 80614 - set default sorting
                await UpgradeDefaultOrderAsync();
            }
        }

        /// <summary>
        /// Only databases whose startup schema version was below 212 get the nested-type
        /// conversion; later versions skip it entirely.
        /// </summary>
        public async Task PostInitializeAsync()
        {
            if (this.databaseMetadata.StartupSchemaVersion < 212)
            {
                await UpgradeObjectTypesAsync();
            }
        }

        /// <summary>
        /// Moves an objectName condition to targetObjectName, but only where targetObjectName is
        /// not already set, so an existing target value is never overwritten.
        /// </summary>
        private async Task UpgradeObjectNameAsync()
        {
            this.logger.Info("Upgrading saved queries");
            try
            {
                // A null filter fetches every saved query, and the selection happens client side.
                // Queries without conditions fail the first check and are skipped.
                var queriesWithObjectName = (await this.requestService.SearchAllAsync<savedQuery>(GraphPath.Queries, new[] { "commonConditions", "id", "objectPath" }, null))
                    .Where(x => x.commonConditions?.IsValueSet("objectName") == true && x.commonConditions?.IsValueSet("targetObjectName") == false);

                foreach (var query in queriesWithObjectName)
                {
                    this.logger.Info("Upgrading saved query " + query.id);

                    var conditions = query.commonConditions;
                    // The value is copied before Remove runs; reversing these two lines would lose
                    // it.
                    conditions.Set("targetObjectName", conditions.Get("objectName"));
                    conditions.Remove("objectName");

                    await UpdateConditionsAsync(query.objectPath, conditions);
                }
            }
            catch (Exception e)
            {
                this.logger.Error("Failed to upgrade saved queries", e);
            }
        }

        /// <summary>
        /// Replaces each query's nestedType list of type-name strings with soft-link objects that
        /// point at entries under dictionary/targetTypes. Entries that are missing are created when
        /// the schema knows the type.
        /// </summary>
        private async Task UpgradeObjectTypesAsync()
        {
            this.logger.Info("Upgrading SQ object types");
            try
            {
                // Cache of target types keyed by name, ignoring case. It starts empty and is
                // filled lazily, so the dictionary is only read once a query with nested types is
                // found.
                var knowntypes = new Dictionary<string, GraphObject>(StringComparer.OrdinalIgnoreCase);
                foreach (var query in await this.requestService.SearchAllAsync<savedQuery>(GraphPath.Queries, null, null))
                {
                    try
                    {
                        this.logger.Info("Upgrading saved query " + query.id);
                        var conditions = query.commonConditions;
                        var types = conditions?.Get<IEnumerable<string>>("nestedType");

                        // Queries with no conditions or an empty nestedType are skipped and are
                        // not written back.
                        if (types?.Any() != true)
                        {
                            continue;
                        }

                        // If the dictionary holds no entries, the map stays empty and is reloaded
                        // for the next query. Names that differ only by case make ToDictionary
                        // throw, which the per-query catch logs.
                        if (!knowntypes.Any())
                        {
                            // get known types
                            var matches = await this.requestService.SearchAllAsync<objectTypeElement>(GraphPath.Build("dictionary", "targetTypes"), null, null);
                            knowntypes = matches.ToDictionary(a => a.name, a => ProjectTargetType(a), StringComparer.OrdinalIgnoreCase);
                        }

                        var convertedTypes = new List<GraphObject>();
                        foreach (var typeName in types)
                        {
                            // A missing name leaves convertedType null, which sends it to the
                            // creation branch.
                            knowntypes.TryGetValue(typeName, out var convertedType);
                            if (convertedType != null)
                            {
                                convertedTypes.Add(convertedType);
                            }
                            else
                            {
                                // unknown type - create a new object
                                var structtype = schema.GetStructuredType(typeName);
                                // Names the schema does not recognise are dropped, so the
                                // rewritten nestedType can be shorter than the original list.
                                if (structtype != null)
                                {
                                    try
                                    {
                                        var a = new objectTypeElement
                                        {
                                            name = typeName,
                                            displayName = GetTypeDisplayName(typeName)
                                        };
                                        // The created entity is projected and cached, so later
                                        // queries naming the same type reuse it instead of
                                        // creating a duplicate.
                                        var newTarget = await this.requestService.CreateAsync(GraphPath.Build("dictionary", "targetTypes"), a, ExecutionFlow.Synchronous);
                                        var projected = ProjectTargetType(newTarget);
                                        convertedTypes.Add(projected);
                                        knowntypes.TryAdd(typeName, projected);
                                    }
                                    catch (Exception e)
                                    {
                                        // A failed creation drops only this type name; the rest of
                                        // the query is still converted and saved.
                                        this.logger.Warn("Failed to update SQ nested type " + typeName, e);
                                    }
                                }
                            }
                        }

                        // overwrite the type
                        conditions.Set("nestedType", convertedTypes.ToArray());
                        // The write happens even when every name was dropped, which leaves
                        // nestedType as an empty array.
                        await UpdateConditionsAsync(query.objectPath, conditions);
                    }
                    catch (Exception e)
                    {
                        // The per-query catch keeps the loop going over the remaining saved
                        // queries.
                        this.logger.Error("Failed to upgrade saved query nested type " + query.id, e);
                    }
                }
            }
            catch(Exception e)
            {
                this.logger.Error("Failed to upgrade saved queries nested types", e);
            }

            // The id and path come from the type name through schemaIdGenerator, not from the
            // entity's own id. A name "x" yields the path
            // dictionary/targetTypes/CreateStructTypeId("x"). A missing displayName falls back to
            // GetTypeDisplayName.
            GraphObject ProjectTargetType(GraphObject entity)
            {
                var typeName = entity.Get<string>("name");
                var targetId = this.schemaIdGenerator.CreateStructTypeId(typeName);

                var result = new GraphObject();
                result.SetObjectName(entity.Get<string>("name"));
                result.SetObjectPath(GraphPath.Build("dictionary", "targetTypes", targetId));
                result.SetObjectType("cyverex.graph.softLink");
                result.SetId(targetId);
                result.Set("displayName", entity.Get<string>("displayName") ?? GetTypeDisplayName(typeName));
                return result;
            }
        }

        private async Task UpgradeManagedSystemConditionAsync()
        {
            this.logger.Info("Upgrading saved queries");
            try
            {
                // The server-side filter returns only queries whose managedSystemId collection has
                // at least one element.
                var filter = @"commonConditions/managedSystemId/any()";
                var queriesWithCondition = await this.requestService.SearchAllAsync<savedQuery>(GraphPath.Queries,
                    new[] { "commonConditions", "id", "objectPath" },
                    new[] { new FilterOption(filter) });

                foreach (var query in queriesWithCondition)
                {
                    this.logger.Info("Upgrading saved query " + query.id);
                    var managedSystemIds = query.commonConditions?.GetAsGraphCollection("managedSystemId");
                    if (managedSystemIds?.Any() == true)
                    {
                        // Entries ("a", "a", "") become ["a"]. If every name is empty, the query
                        // keeps its managedSystemId condition and is not updated.
                        var objectNames = managedSystemIds.Select(a => a.GetObjectName()).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToArray();
                        if (objectNames?.Any() == true)
                        {
                            // convert managedSystemId condition to targetObjectLocations
                            query.commonConditions.Set("targetObjectLocations", objectNames);
                            query.commonConditions.Remove("managedSystemId");
                            await UpdateConditionsAsync(query.objectPath, query.commonConditions);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this.logger.Error("Failed to upgrade saved queries", e);
            }
        }

        /// <summary>
        /// Targets history-record queries that have no orderBy or that order by createdDateTime,
        /// and switches them to eventDateTime.
        /// </summary>
        private async Task UpgradeDefaultOrderAsync()
        {
            this.logger.Info("Upgrading saved queries default order");
            try
            {
                // The filter nests as (orderBy null OR createdDateTime) AND targetType is history
                // record, so queries for other types are untouched.
                var filter = Filter.And(Filter.Or("orderBy eq null", "orderBy eq 'createdDateTime'"), "targetType eq 'cyverex.graph.historyRecord'");
                var queriesWithCondition = await this.requestService.SearchAllAsync<savedQuery>(GraphPath.Queries,
                    new[] { "id", "orderBy", "orderDirection" },
                    new[] { new FilterOption(filter) });

                foreach (var query in queriesWithCondition)
                {
                    this.logger.Info("Upgrading saved query " + query.id);
                    try
                    {
                        // set default order for history object
                        var q = new GraphObject();
                        q.Set("orderBy", "eventDateTime");

                        // An explicitly stored direction is kept; ascending is written only when
                        // none was set.
                        if (!query.IsValueSet("orderDirection"))
                        {
                            q.Set("orderDirection", orderByDirection.ascending);
                        }
                        
                        // The path is built from the id because objectPath was not among the
                        // fetched fields. The update object carries only the order fields.
                        await requestService.UpdateAsync(GraphPath.Build(GraphPath.Queries, query.id), q, true);
                    }
                    catch (Exception e)
                    {
                        this.logger.Error("Failed to update saved query " + query.id, e);
                    }
                }
            }
            catch (Exception e)
            {
                this.logger.Error("Failed to upgrade saved queries", e);
            }
        }

        /// <summary>
        /// Returns without writing when the path is null or empty. Update errors are logged but not
        /// rethrown, so callers move on to the next query.
        /// </summary>
        private async Task UpdateConditionsAsync(string queryPath, commonConditions conditions)
        {
            if (string.IsNullOrEmpty(queryPath))
            {
                return;
            }
            try
            {
                this.logger.Info("Updating saved query conditions Path: " + queryPath);
                var q = new GraphObject();
                // Only commonConditions is sent, so the query's other fields stay as stored.
                q.Set("commonConditions", conditions);
                await requestService.UpdateAsync(queryPath, q, true);
            }
            catch (Exception e)
            {
                this.logger.Error("Failed to update saved query conditions Path: " + queryPath, e);
            }
        }

        /// <summary>
        /// A registered display name "Server" for type "t" gives "Server (t)"; without one, the
        /// bare type name is returned.
        /// </summary>
        private string GetTypeDisplayName(string typeName)
        {
            var displayType = displayTypes.GetDisplayType(typeName);
            if (!string.IsNullOrEmpty(displayType))
            {
                return displayType + " " + "(" + typeName + ")";
            }
            return typeName;
        }
    }
}
