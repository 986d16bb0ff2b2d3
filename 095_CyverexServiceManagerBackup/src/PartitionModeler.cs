/*
 * Builds and migrates the SQL tables that hold change-history snapshots, with one partition table
 * per entity type. The constructor caches the properties of the base entity type and registers
 * custom column modelers for a few schema types, keyed by entity type. CreateAsync names a model,
 * fills one table through ModelPartitionAsync (fixed history columns, the objectType column,
 * entity properties, then indexes), saves it and records the results under that name. UpgradeAsync
 * registers numbered upgrade steps that list existing partitions from the Partitions table and
 * drop, alter or add columns and indexes. The last step adds only selected properties that earlier
 * checkpoints did not capture. The modeler dictionaries are filled only in the constructor and
 * only read after that.
 */
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using System.Collections.Concurrent;

using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;

using log4net;

using Microsoft.OData.Edm;

using MoreLinq;

namespace Cyverex.ServiceManager.Backup
{
#pragma warning disable MA0040 // Flow the cancellation token
#pragma warning disable VSTHRD003 // Avoid awaiting foreign Tasks
    public class PartitionModeler : IPartitionModeler
    {
        private readonly ILog logger;

        private readonly ISchema schema;
        private readonly IDatabaseCommands databaseService;
        private readonly IDisplayTypes displayTypes;
        private readonly IDatabaseModelerFactory modelerFactory;
        private readonly IDefaultBackupJobs defaultJobs;
        private readonly IAnnotationLookup annotationLookup;
        private readonly IStorageInitTracker storageInitTracker;

        /// <summary>
        /// Per-property hooks: a hook returns true when it has added the column itself, which makes
        /// ModelProperty stop before its standard handling. Lookups use the partition's own entity
        /// type, so a type gets a hook only if it is itself a key.
        /// </summary>
        private readonly Dictionary<IEdmEntityType, Func<ITableModeler, IEdmProperty, bool>> propModelers = new Dictionary<IEdmEntityType, Func<ITableModeler, IEdmProperty, bool>>();
        /// <summary>
        /// Per-type hooks, run once after all of a type's properties have been modeled, to add
        /// fixed extra columns and indexes.
        /// </summary>
        private readonly Dictionary<IEdmEntityType, Func<ITableModeler, bool>> typeModelers = new Dictionary<IEdmEntityType, Func<ITableModeler, bool>>();

        /// <summary>
        /// Properties of the base graph entity type; ModelProperty never turns these into columns.
        /// The constructor replaces this initial empty set.
        /// </summary>
        private readonly HashSet<IEdmProperty> baseTypeProps = new HashSet<IEdmProperty>();

        public PartitionModeler(
            ISchema schema,
            IDefaultBackupJobs defaultJobs,
            IDisplayTypes displayTypes,
            IDatabaseCommands databaseService,
            IDatabaseModelerFactory modelerFactory,
            IStorageInitTracker storageInitTracker,
            IAnnotationLookup annotationLookup,
            ILog logger)
        {
            this.logger = logger;
            this.schema = schema;
            this.databaseService = databaseService;
            this.displayTypes = displayTypes;
            this.modelerFactory = modelerFactory;
            this.storageInitTracker = storageInitTracker;
            this.defaultJobs = defaultJobs;
            this.annotationLookup = annotationLookup;

            // Unlike the three lookups below, this result is used without a null check.
            baseTypeProps = schema.GetProperties(schema.GetEntityType("cyverex.graph.entity")).ToHashSet();

            var user = schema.GetEntityType("microsoft.graph.user");

            // A hook is registered only when the schema defines the type; TryAdd leaves any
            // existing entry in place.
            if (user is not null)
            {
                _ = propModelers.TryAdd(user, AzureUserPropModeler);
            }

            var group = schema.GetEntityType("microsoft.graph.group");

            if (group is not null)
            {
                _ = propModelers.TryAdd(group, AzureGroupPropModeler);
            }

            var directoryObject = schema.GetEntityType("microsoft.ad.directoryObject");

            if (directoryObject is not null)
            {
                _ = typeModelers.TryAdd(directoryObject, ActiveDirectoryTypeModeler);
            }
        }

        /// <summary>
        /// The name is also the key for the saved results, e.g. a display type of "User" gives
        /// "Change History: User" for both the modeler and storageInitTracker.
        /// </summary>
        public async Task<IEnumerable<ModelingResult>> CreateAsync(partition partition)
        {
            logger.Info("Modeling partition: " + partition.entityType);

            var name = "Change History: " + displayTypes.GetDisplayType(partition.entityType);

            var modeler = modelerFactory.Create(name);

            await ModelPartitionAsync(modeler, partition).ConfigureAwait(false);

            var results = await modeler.SaveAsync().ConfigureAwait(false);

            await storageInitTracker.SaveResultsAsync(name, results).ConfigureAwait(false);

            return results;
        }

        /// <summary>
        /// Order matters: fixed history columns first, then objectType, then entity properties and
        /// type hooks (the Active Directory hook indexes objectType, so that column must already
        /// exist), and the indexes last.
        /// </summary>
        private async Task ModelPartitionAsync(IDatabaseModeler modeler, partition partition)
        {
            var table = modeler
                .AddTable(partition.tableName)
                .AddText(Constants.PropName.OriginalObjectPath)
                .AddCSText(Constants.PropName.OriginalId, 450, false)
                .AddCSText(Constants.PropName.ManagedSystemId, 450, false)
                .AddText(Constants.PropName.ObjectName)
                .AddDate(Constants.PropName.SnapshotDateTime, defaults: "GETUTCDATE()")
                .AddDate(Constants.PropName.DeletedDateTime)
                .AddBool(Constants.PropName.HardDeleted)
                .AddJson()
                .AddText(Constants.PropName.ObjectLocations);

            var entityType = schema.GetEntityType(partition.entityType);

            // A type with derived types gets a plain objectType column, because rows may hold
            // several types; otherwise the column is computed from the single partition type.
            _ = HasDerivedTypes(partition.entityType)
                ? table.AddObjectType()
                : table.AddComputedObjectType(partition.entityType);

            await ModelEntityAync(entityType, table).ConfigureAwait(false);

            _ = table.AddIndex(Constants.PropName.ManagedSystemId);

            _ = table.AddIndex($"IX_{partition.tableName}_deletedDateTime_sys", false, Constants.PropName.DeletedDateTime, Constants.PropName.ManagedSystemId);

            // The unique originalId index ignores duplicate keys; UpgradeVersion206Async brings
            // the same option to tables created with the older index.
            _ = table
                .AddIndexWithOptions(true, Constants.PropName.OriginalId)
                .IgnoreDuplicates();
        }

        /// <summary>
        /// Triggered for schema updating after jobs states have been migrated to v2 format.
        /// </summary>
        /// <param name="modeler"></param>
        /// <returns></returns>
        public async Task UpgradeAsync(IDatabaseModeler modeler)
        {
            //should drop contraing IX_ on originalId
            await modeler.AddUpgradeAsync(207, UpgradeVersion206Async);

            // Removed Azure SID per entityType props if exist
            await modeler.AddUpgradeAsync(361, UpgradeVersion360Async);

            //should add objectType for each partition
            await modeler.AddUpgradeAsync(381, UpgradeVersion380Async);

            // Adds selected columns that earlier checkpoints did not capture. Each step number is
            // one higher than the suffix of the method it runs.
            await modeler.AddUpgradeAsync(383, UpgradeVersion382Async);
        }

        /// <summary>
        /// Adds one column per qualifying property of the entity type. A null include filter (the
        /// selection is empty or contains "*") lets every structural property through.
        /// </summary>
        private async Task ModelEntityAync(IEdmEntityType entityType, ITableModeler table)
        {
            var includedFilter = await GetBackupPropertySelectionAsync(entityType).ConfigureAwait(false);

            var excludedFilter = GetExcludedProps(entityType);

            // customModelers stays null when the type has no hook, and ModelProperty checks for
            // that.
            this.propModelers.TryGetValue(entityType, out var customModelers);

            foreach (var prop in schema.GetProperties(entityType))
            {
                _ = ModelProperty(prop, table, customModelers, includedFilter, excludedFilter);
            }

            if (typeModelers.TryGetValue(entityType, out var typeModeler))
            {
                _ = typeModeler(table);
            }
        }

        /// <summary>
        /// Models column propety on table modeler for specified property.
        /// </summary>
        /// <param name="prop"></param>
        /// <param name="table"></param>
        /// <param name="customModelers"></param>
        /// <param name="includedFilter"></param>
        /// <param name="excludedFilter"></param>
        /// <returns>True if column was modelled, false otherwise.</returns>
        private bool ModelProperty(IEdmProperty prop, ITableModeler table, Func<ITableModeler, IEdmProperty, bool> customModelers, ISet<string> includedFilter, ISet<string> excludedFilter)
        {
            if (baseTypeProps.Contains(prop)) // skip base graph entity props
            {
                return false;
            }

            // Because this check comes before the structural, include and exclude checks, a hook's
            // columns are added even for properties that the selection leaves out or that the
            // annotations exclude.
            if (customModelers is not null && customModelers(table, prop)) // custom modeler can override standard types
            {
                return true;
            }

            if (prop.PropertyKind is not EdmPropertyKind.Structural) // ignore the rest of non-structural props
            {
                return false;
            }

            // Example: with the selection {"displayName","mail"}, a property "jobTitle" is
            // rejected here; "MAIL" still matches, because the selection set ignores case.
            if (includedFilter is not null && !includedFilter.Contains(prop.Name)) // not in include list
            {
                return false;
            }

            if (excludedFilter is not null && excludedFilter.Contains(prop.Name)) // in exclude list
            {
                return false;
            }

            // The result is false when the table modeler returns null for the property.
            return table.Add(prop) is not null; // model standard type
        }

        /// <summary>
        /// Adds fixed Active Directory columns and indexes on objectSid and objectType. The true
        /// result is ignored by ModelEntityAync.
        /// </summary>
        private bool ActiveDirectoryTypeModeler(ITableModeler table)
        {
            _ = table
                .AddText("sAMAccountName")
                .AddInt("sAMAccountType")
                .AddText("userPrincipalName")
                .AddInt("userAccountControl")
                .AddBinary("objectSid")
                .AddIndex("objectSid")
                .AddIndex("objectType");

            return true;
        }

        /// <summary>
        /// Stores both on-premises identifiers as indexed text of length 256 instead of their
        /// standard type. Any other property returns false and goes on to the standard path.
        /// </summary>
        private bool AzureUserPropModeler(ITableModeler table, IEdmProperty property)
        {
            if (property.Name.Is("onPremisesImmutableId") || property.Name.Is("onPremisesSecurityIdentifier"))
            {
                _ = table.AddCSText(property.Name, 256, true);

                _ = table.AddIndex(property.Name);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Same as the user hook, but only for the security identifier.
        /// </summary>
        private bool AzureGroupPropModeler(ITableModeler table, IEdmProperty property)
        {
            if (property.Name.Is("onPremisesSecurityIdentifier"))
            {
                _ = table.AddCSText(property.Name, 256, true);

                _ = table.AddIndex(property.Name);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Makes the originalId index of each partition table ignore duplicates
        /// </summary>
        private async Task UpgradeVersion206Async(IDatabaseUpgrade upgrade)
        {
            // Every existing partition table; the index name follows the IX_{table}_originalId
            // pattern.
            foreach (var part in await GetPartionTablesAsync().ConfigureAwait(false))
            {
                // IX_ on originalId - old format - should be removed, IGNORE_DUP_KEY index should be added instead
                _ = upgrade
                    .GetIndex(part.TableName, $"IX_{part.TableName}_originalId")
                    .IgnoreDuplicates();
            }
        }

        /// <summary>
        /// Resets on-premises identifier columns and removes excluded directory object columns
        /// </summary>
        private async Task UpgradeVersion360Async(IDatabaseUpgrade upgrade)
        {
            // Remove Azure SID per entityType props from User Entity if they exist
            foreach (var part in await GetPartionTablesAsync("microsoft.graph.user").ConfigureAwait(false))
            {
                // The indexes on these columns are dropped before the columns are redefined and
                // recreated afterwards, so no index refers to a column while it changes.
                upgrade
                    .GetIndexByColumns(part.TableName, "onPremisesImmutableId")
                    .Drop();

                upgrade
                    .GetIndexByColumns(part.TableName, "onPremisesSecurityIdentifier")
                    .Drop();

                // Redefines the columns with the same length of 256 that AzureUserPropModeler uses
                // for new tables.
                _ = upgrade
                    .GetTable(part.TableName)
                    .SetTextColumn("onPremisesImmutableId", 256, true, true)
                    .SetTextColumn("onPremisesSecurityIdentifier", 256, true, true)
                    .AddIndex("onPremisesImmutableId")
                    .AddIndex("onPremisesSecurityIdentifier");
            }

            // Remove Azure SID per entityType props from Group Entity if they exist
            foreach (var part in await GetPartionTablesAsync("microsoft.graph.group").ConfigureAwait(false))
            {
                upgrade
                    .GetIndexByColumns(part.TableName, "onPremisesSecurityIdentifier")
                    .Drop();

                _ = upgrade
                    .GetTable(part.TableName)
                    .SetTextColumn("onPremisesSecurityIdentifier", 256, true, true)
                    .AddIndex("onPremisesSecurityIdentifier");
            }

            // Remove only AD entity properties that are excluded from last state from DirectoryObject
            foreach (var part in await GetPartionTablesAsync("microsoft.ad.directoryObject").ConfigureAwait(false))
            {
                var exludedProps = GetExcludedProps(schema.GetEntityType("microsoft.ad.directoryObject"));

                var table = upgrade.GetTable(part.TableName);

                // Removes one column for every property that the annotations exclude from last
                // state.
                exludedProps.ForEach(a => table.RemoveColumn(a));
            }
        }

        /// <summary>
        /// Adds or adjusts the objectType column for each partition table
        /// </summary>
        private async Task UpgradeVersion380Async(IDatabaseUpgrade upgrade)
        {
            foreach (var part in await GetPartionTablesAsync().ConfigureAwait(false))
            {
                // Reads the live table definition; objectType may be missing on tables created
                // before this step.
                var objTypeCol = upgrade
                    .Database
                    .Schema
                    .GetTableColumns(part.TableName)
                    .FirstOrDefault(a => a.Name.Is(Constants.PropName.ObjectType));

                var table = upgrade.GetTable(part.TableName);

                var entityHasDerivedTypes = HasDerivedTypes(part.EntityType);

                if (objTypeCol is null) // add objectType column since it does not exist
                {
                    _ = entityHasDerivedTypes
                        ? table.AddObjectType()
                        : table.AddComputedObjectType(part.EntityType);
                }
                else // alter existing column
                {
                    // The lookup goes by column, so IsIndexPresent is needed to tell whether such
                    // an index actually exists.
                    var idx = upgrade.GetIndexByColumns(part.TableName, Constants.PropName.ObjectType);

                    var hadIndex = upgrade.Database.Schema.IsIndexPresent(idx.IndexName, part.TableName);

                    if (hadIndex) // need to drop index since column is going to be modified (length, computed, etc)
                    {
                        idx.Drop();
                    }

                    // Derived types: objectType becomes a plain text column of length 128.
                    // Otherwise a column that is not already computed (false or null) is replaced
                    // by a computed one. An existing computed column is left as it is, apart from
                    // the index being dropped and recreated.
                    if (entityHasDerivedTypes)
                    {
                        _ = table.SetTextColumn(Constants.PropName.ObjectType, 128);
                    }
                    else if (objTypeCol.Computed != true)
                    {
                        _ = table
                            .RemoveColumn(Constants.PropName.ObjectType)
                            .AddComputedObjectType(part.EntityType);
                    }

                    if (hadIndex) // recreate index
                    {
                        _ = table.AddIndex(Constants.PropName.ObjectType);
                    }
                }
            }
        }


        /// <summary>
        /// Adds selected columns missing from each partition table
        /// </summary>
        private Task UpgradeVersion382Async(IDatabaseUpgrade upgrade)
        {
            // A null type filter applies the column additions to every entity type.
            return AddPartitionColumnsAsync(upgrade, null);
        }

        /// <summary>
        /// Adds selected columns missing from each partition table
        /// </summary>
        private async Task AddPartitionColumnsAsync(IDatabaseUpgrade upgrade, Func<IEdmEntityType, bool> typeFilter)
        {
            // For each partition this keeps the selected properties that are neither in any
            // checkpoint's structProps nor already a column. Example: selection {a,b,c},
            // checkpoint props {a}, existing column b, so only c is added.
            var tables = await GetPartionTablesAsync().ConfigureAwait(false);

            for (int k = 0; k < tables.Length; k++)
            {
                var partTable = tables[k];

                // Checked against the upgrade's database schema, separately from the filter inside
                // GetPartionTablesAsync.
                if (!upgrade.Database.Schema.IsTablePresent(partTable.TableName))
                {
                    continue;
                }

                var entityType = schema.GetEntityType(partTable.EntityType);

                if (typeFilter is not null && !typeFilter(entityType))
                {
                    continue;
                }

                var propertyFilter = await GetBackupPropertySelectionAsync(entityType).ConfigureAwait(false);

                // A null selection also covers "*", so partitions that back up all properties are
                // skipped here.
                if (propertyFilter is null || !propertyFilter.Any())
                {
                    logger.Warn("Skipping partition upgrade: empty property selection for " + partTable.EntityType);

                    continue;
                }

                var previousCheckpoints = await GetCheckpointsAsync(partTable.EntityType).ConfigureAwait(false);

                var preCollectedProps = previousCheckpoints
                    .Where(a => a.StructProps is not null)
                    .SelectMany(a => a.StructProps)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Without checkpoint data there is nothing to compare against, so the table is
                // left unchanged.
                if (!preCollectedProps.Any())
                {
                    logger.Warn("Skipping partition upgrade: no prev checkpoint props for " + partTable.EntityType);

                    continue;
                }

                // Determine the properties to add, based on selection and already existing props in the partition table
                var columns = upgrade.Database.Schema.GetTableColumns(partTable.TableName);

                var propsToAdd = propertyFilter
                    .Where(propName =>
                    {
                        if (preCollectedProps.Contains(propName)) // if the prop is filled in checkpoint and will go through partition triggers, skip it
                        {
                            return false;
                        }

                        if (columns.Any(a => a.Name.Is(propName))) // column already exists
                        {
                            logger.Warn("Partition upgrade: there's already a column " + propName + " for " + partTable.EntityType);

                            return false;
                        }

                        return true;
                    })
                    .ToHashSet();

                if (propsToAdd.Any())
                {
                    var excludedFilter = GetExcludedProps(entityType);

                    var table = upgrade.GetTable(partTable.TableName);

                    // ModelProperty gets propertyFilter as its include filter, which always
                    // contains propName, so only the base-property, structural and exclude checks
                    // can still reject it.
                    _ = propModelers.TryGetValue(entityType, out var customModelers);

                    foreach (var propName in propsToAdd)
                    {
                        // Property should be present in schema
                        var prop = schema.GetProperty(entityType, propName);

                        if (prop is null)
                        {
                            logger.Warn("Partition upgrade: skipping property " + propName + " since it's not found in schema for " + partTable.EntityType);

                            continue;
                        }

                        if (ModelProperty(prop, table, customModelers, propertyFilter, excludedFilter))
                        {
                            // Both outcomes are logged at warning level.
                            logger.Warn($"Partition upgrade: column {propName} for {partTable.EntityType} is added");
                        }
                        else
                        {
                            logger.Warn($"Partition upgrade: column {propName} for {partTable.EntityType} is NOT added");
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Returns a case-insensitive set of selected property names, or null when the default
        /// job's selection is null, empty or contains "*". Callers treat null differently:
        /// ModelEntityAync treats it as no restriction, while AddPartitionColumnsAsync skips the
        /// table.
        /// </summary>
        private async Task<HashSet<string>> GetBackupPropertySelectionAsync(IEdmEntityType entityType)
        {
            var selection = await defaultJobs.GetPropertySelectionAsync(entityType).ConfigureAwait(false);

            if (selection is not null && selection.Any() && !selection.Any(a => a.Is("*")))
            {
                return selection.ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            return null;
        }

        /// <summary>
        /// Returns an empty array when the Partitions table is absent, and drops rows whose table
        /// no longer exists. A null or empty type means no WHERE clause.
        /// </summary>
        private async Task<PartitionInfo[]> GetPartionTablesAsync(string type = null)
        {
            if (databaseService.Schema.IsTablePresent("Partitions"))
            {
                var sql = "SELECT tableName, entityType FROM Partitions";

                if (!type.IsEmpty())
                {
                    // Single quotes in the value are doubled so it stays one SQL string literal.
                    sql += $" WHERE {Constants.PropName.EntityType} = '{type.Replace("'", "''")}'";
                }

                var partsResult = await databaseService.QueryAsync<PartitionInfo>(new Query(sql, "Partitions")).ConfigureAwait(false);

                var parts = partsResult.Where(a => databaseService.Schema.IsTablePresent(a.TableName)).ToArray();

                return parts;
            }

            return Array.Empty<PartitionInfo>();
        }
        
        /// <summary>
        /// Collects struct property lists from checkpoint rows, optionally for one entity type.
        /// Rows without structProps or entityType are skipped.
        /// </summary>
        private async Task<CheckpointInfo[]> GetCheckpointsAsync(string typeName)
        {
            var result = new List<CheckpointInfo>();

            try
            {
                if (databaseService.Schema.IsTablePresent("CheckPoints"))
                {
                    var sql = "SELECT structProps, entityType,name FROM CheckPoints";

                    if (!typeName.IsEmpty())
                    {
                        sql += $" WHERE {Constants.PropName.EntityType} = '{typeName.Replace("'", "''")}'";
                    }

                    // Rows come back as objects and are read as name–value dictionaries.
                    var objs = await databaseService.QueryAsync<object>(new Query(sql, "CheckPoints")).ConfigureAwait(false);

                    foreach (var item in objs)
                    {
                        var dict = item as IDictionary<string, object>;

                        var structPropsString = dict.GetValue<string>(nameof(Schema.Contracts.Models.History.checkpoint.structProps));

                        if (structPropsString is null) continue;

                        var entityType = dict.GetValue<string>(Constants.PropName.EntityType);

                        if (entityType is null) continue;

                        var name = dict.GetValue<string>(Constants.PropName.Name);

                        var checkpoint = new CheckpointInfo()
                        {
                            Name = name,

                            Type = entityType,
                        };

                        // Example: the split values "a", "" and "b" become ["a","b"], because
                        // empty entries are dropped.
                        checkpoint.StructProps = Constants.PropName.SplitValues(structPropsString).Where(a => !a.IsEmpty()).ToArray();

                        result.Add(checkpoint);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged; the checkpoints read before it are still returned.
                logger.Warn("Failed to query checkpoints", ex);
            }

            return result.ToArray();
        }

        /// <summary>
        /// True when the schema's type hierarchy for the type has more than one entry. The result
        /// decides between a stored and a computed objectType column.
        /// </summary>
        private bool HasDerivedTypes(string type)
        {
            var entityType = schema.GetEntityType(type);

            return schema.GetTypeHierarchy(entityType, true).Count() > 1;
        }

        /// <summary>
        /// Property names that the annotations exclude from last state; ModelProperty rejects them,
        /// and UpgradeVersion360Async drops their columns on directory object tables.
        /// </summary>
        private ISet<string> GetExcludedProps(IEdmEntityType type) => annotationLookup.GetExcludedFromLastState(type);

        /// <summary>
        /// Row shape for the tableName and entityType query on Partitions.
        /// </summary>
        internal class PartitionInfo
        {
            internal string TableName { get; set; }

            internal string EntityType { get; set; }
        }

        /// <summary>
        /// Checkpoint row; only StructProps is read elsewhere in this class.
        /// </summary>
        internal class CheckpointInfo
        {
            internal string Name { get; set; }

            internal string Type { get; set; }

            internal IEnumerable<string> StructProps { get; set; }
        }
    }
}
#pragma warning restore VSTHRD003 // Avoid awaiting foreign Tasks
#pragma warning restore MA0040 // Forward the CancellationToken
