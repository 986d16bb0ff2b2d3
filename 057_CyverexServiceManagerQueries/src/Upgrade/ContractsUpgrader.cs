/*
 * Migrates stored saved queries in two passes, each gated by a schema version number. UpgradeAsync
 * moves the objectName condition to targetObjectName, and PostInitializeAsync turns nestedType
 * name strings into soft-link objects. Both passes read queries through the request service, edit
 * commonConditions and write back an object that carries only that field. Failures are logged and
 * swallowed per record, so one bad query does not stop the rest.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Queries.Upgrade
{
    internal sealed class ContractsUpgrader : IContractUpgrader, IInitializationTask
    {
        private readonly log4net.ILog logger;
        private readonly IRequestService requestService;
        private readonly Schema.Contracts.IDisplayTypes displayTypes;
        private readonly Schema.Contracts.ISchema schema;
        private readonly IDatabaseMetadata databaseMetadata;
        private readonly Schema.ISchemaIdGenerator schemaIdGenerator;

        public ContractsUpgrader(
            IRequestService requestService, 
            IDatabaseMetadata databaseMetadata,
            Schema.Contracts.IDisplayTypes displayTypes,
            Schema.Contracts.ISchema schema,
            log4net.ILog logger,
            Schema.ISchemaIdGenerator schemaIdGenerator)
        {
            this.logger = logger;
            this.schema = schema;
            this.requestService = requestService;
            this.displayTypes = displayTypes;
            this.schemaIdGenerator = schemaIdGenerator;
            this.databaseMetadata = databaseMetadata;
        }

        public async Task UpgradeAsync(int currentVersion, int newVersion)
        {
            // Only the version being upgraded from is compared, so databases already at 178 or
            // later skip the rename; newVersion is not used.
            if (currentVersion < 178)
                await UpgradeObjectNameToTargetObjectName();
        }

        public async Task PostInitializeAsync()
        {
            // Gated on the version the database had at startup, not on a version passed in.
            if (this.databaseMetadata.StartupSchemaVersion < 212)
                await this.UpgradeObjectTypesAsync();
        }

        private async Task UpgradeObjectNameToTargetObjectName()
        {
            this.logger.Info("Upgrading saved queries");
            try
            {
                // Only the three fields the update needs are fetched. The filter keeps records
                // that still have objectName but no targetObjectName, so a re-run skips converted
                // ones. A null commonConditions gives null, which equals neither true nor false,
                // so such records are excluded.
                IEnumerable<savedQuery> queries = (await this.requestService.SearchAllAsync<savedQuery>(
                    GraphPath.Queries, 
                    new[] { "commonConditions", "id", "objectPath" })
                ).Where(x => x.commonConditions?.IsValueSet("objectName") == true && x.commonConditions?.IsValueSet("targetObjectName") == false);

                foreach (var query in queries)
                {
                    try
                    {
                        this.logger.Info($"Upgrading saved query {query.id}");

                        var commonConditions = query.commonConditions;
                        // The value is copied before removal; swapping the two calls would lose
                        // it.
                        commonConditions.Set("targetObjectName", commonConditions.Get("objectName"), false);
                        commonConditions.Remove("objectName");

                        var updatedQuery = new Schema.Contracts.Models.GraphObject();
                        updatedQuery.Set("commonConditions", commonConditions);

                        await this.requestService.UpdateAsync(query.objectPath, updatedQuery, true);
                    }
                    catch (System.Exception ex)
                    {
                        this.logger.Error($"Failed to upgrade saved query {query.id}", ex);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Reached when the search itself fails; nothing is rethrown, so the upgrade step
                // still completes.
                this.logger.Error($"Failed to upgrade saved queries", ex);
            }
        }

        private async Task UpgradeObjectTypesAsync()
        {
            this.logger.Info("Upgrading SQ object types");
            try
            {
                var knowntypes = new Dictionary<string, Schema.Contracts.Models.GraphObject>(System.StringComparer.OrdinalIgnoreCase);

                var queries = await this.requestService.SearchAllAsync<savedQuery>(GraphPath.Queries);
                foreach (var query in queries)
                {
                    try
                    {
                        this.logger.Info($"Upgrading saved query {query.id}");

                        var conditions = query.commonConditions;
                        var types = conditions?.Get<IEnumerable<string>>("nestedType", null);
                        // A null commonConditions also ends here because of the ?. operator, so
                        // queries without nested types are left unchanged.
                        if (types == null || !types.Any())
                            continue;

                        // The targetTypes dictionary is loaded only once a query actually has
                        // nested types. Two entries whose names differ only by case make
                        // ToDictionary throw, which the per-query catch logs.
                        if (!knowntypes.Any())
                        {
                            var existingTypes = await this.requestService.SearchAllAsync<objectTypeElement>(GraphPath.Build("dictionary", "targetTypes"));
                            knowntypes = existingTypes.ToDictionary(a => a.name, a => ConvertTypeEntity(a), System.StringComparer.OrdinalIgnoreCase);
                        }

                        var convertedTypes = new List<Schema.Contracts.Models.GraphObject>();

                        foreach (var typeName in types)
                        {
                            knowntypes.TryGetValue(typeName, out var targetType);
                            if (targetType != null)
                            {
                                convertedTypes.Add(targetType);
                                continue;
                            }
                            var type = this.schema.GetStructuredType(typeName);
                            // Names the schema does not know are dropped from convertedTypes and
                            // so vanish from the saved nestedType; for example ["A","B"] with A
                            // cached and B unknown is saved as [link to A].
                            if (type == null)
                                continue;

                            try
                            {
                                var displayTypeName = GetDisplayTypeName(typeName);
                                var newEntity = await this.requestService.CreateAsync(GraphPath.Build("dictionary", "targetTypes"),
                                    new objectTypeElement { name = typeName, displayName = displayTypeName }
                                );
                                var convertedType = ConvertTypeEntity(newEntity);
                                convertedTypes.Add(convertedType);
                                // Caching the new entry lets later queries naming the same type
                                // reuse it instead of creating it again.
                                knowntypes.TryAdd(typeName, convertedType);
                            }
                            catch (System.Exception ex)
                            {
                                // A failed create drops only this type; the query is still written
                                // with the types that did convert.
                                this.logger.Warn($"Failed to update SQ nested type {typeName}", ex);
                            }
                        }

                        // Writes an empty array if no name converted.
                        conditions.Set("nestedType", convertedTypes.ToArray());

                        var updatedQuery = new Schema.Contracts.Models.GraphObject();
                        updatedQuery.Set("commonConditions", conditions);

                        await this.requestService.UpdateAsync(query.objectPath, updatedQuery, true);
                    }
                    catch (System.Exception ex)
                    {
                        this.logger.Error($"Failed to upgrade saved query nested type {query.id}", ex);
                    }
                }
            }
            catch (System.Exception ex)
            {
                this.logger.Error($"Failed to upgrade saved queries nested types", ex);
            }
        }

        /// <summary>
        /// Builds a soft-link reference to a targetTypes entry: the id comes from the schema id
        /// generator applied to the entry's name, the path is dictionary/targetTypes/{id}, and a
        /// missing displayName falls back to GetDisplayTypeName.
        /// </summary>
        private Schema.Contracts.Models.GraphObject ConvertTypeEntity(Schema.Contracts.Models.GraphObject entity)
        {
            var objectNameKey = entity.Get<string>("name", null);
            var id = this.schemaIdGenerator .CreateStructTypeId( objectNameKey);
            var convertedType = new Schema.Contracts.Models.GraphObject();
            convertedType.SetObjectName(entity.Get<string>("name", null));
            convertedType.SetObjectPath(GraphPath.Build("dictionary", "targetTypes", id));
            convertedType.SetObjectType("cyverex.graph.softLink");
            convertedType.SetId(id);
            convertedType.Set ( "displayName" ,entity.Get<string>("displayName", null) ?? GetDisplayTypeName(objectNameKey ));

            return convertedType ; 
        }

        private string GetDisplayTypeName(string typeName)
        {
            var displayType = this.displayTypes.GetDisplayType(typeName);
            // For example, a display type of Incident for incident yields "Incident (incident)",
            // while a null or empty display type returns the bare name.
            return string.IsNullOrEmpty(displayType) ? typeName : $"{displayType} ({typeName})";
        }
    }
}
