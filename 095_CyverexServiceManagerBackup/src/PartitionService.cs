/*
 * Maps entity types to partition records and sets up the history schema for each partition. A
 * lookup checks a permanent cache keyed by type, then the type's base types, then a system query
 * on the partitions graph path, and caches any hit under the requested type. At startup
 * PostInitializeAsync registers every stored partition. GetOrCreatePartitionAsync creates a
 * missing partition under a lock: it persists the record, builds it through the partition modeler,
 * registers its entity and history link, and refreshes the schema.
 */
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using log4net;

namespace Cyverex.ServiceManager.Backup;

public class PartitionService : IPartitionService, IInitializationTask
{
    #region Fields

    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly ILinkService linkService;
    private readonly IDatabaseCommands databaseService;
    private readonly IEntitySchemaRegistry schemaRegistry;
    private readonly ICacheService cacheService;
    private readonly IRequestService requestService;
    private readonly ISchemaService schemaService;
    private readonly IDisplayTypes displayTypes;
    private readonly IDatabaseMetadata databaseMetadata;
    private readonly IDatabaseModelerFactory modelerFactory;
    private readonly IPartitionModeler partitionModeler;
    /// <summary>
    /// Lets one caller in at a time, so two concurrent GetOrCreatePartitionAsync calls for the same
    /// missing type cannot both miss the lookup and create two partitions. Only that method takes
    /// it.
    /// </summary>
    private readonly SemaphoreSlim locker = new(1, 1);

    #endregion
    #region Constructors

    public PartitionService(
        ISchema schema,
        IDisplayTypes displayTypes,
        ISchemaService schemaService,
        IEntitySchemaRegistry schemaRegistry,
        ILinkService linkService,
        IDatabaseCommands databaseService,
        IDatabaseMetadata databaseMetadata,
        IRequestService requestService,
        ICacheService cacheService,
        IDatabaseModelerFactory modelerFactory,
        IPartitionModeler partitionModeler,
        ILog logger)
    {
        this.logger = logger;
        this.schema = schema;
        this.schemaService = schemaService;
        this.schemaRegistry = schemaRegistry;
        this.linkService = linkService;
        this.cacheService = cacheService;
        this.requestService = requestService;
        this.databaseService = databaseService;
        this.displayTypes = displayTypes;
        this.databaseMetadata = databaseMetadata;
        this.modelerFactory = modelerFactory;
        this.partitionModeler = partitionModeler;
    }

    #endregion
    #region Methods

    public async Task<partition> GetOrCreatePartitionAsync(string objectType, Guid originator, bool basedTypeAllowed)
    {
        // The lookup and the create run under one lock, so check-then-create cannot interleave
        // between callers; the finally block releases it even when creation throws.
        await locker.WaitAsync();

        try
        {
            // When basedTypeAllowed is true, a partition inherited from a base type counts as
            // found, and no new partition is created.
            var partition = await GetPartitionAsync(objectType, basedTypeAllowed);

            // Return non-null value
            if (partition != null)
            {
                return partition;
            }

            logger.Info("Partition for type " + objectType + " is missing");

            // Create the partition
            var created = await CreatePartitionAsync(objectType);

            CachePartition(objectType, created);

            return created;
        }
        finally
        {
            locker.Release();
        }
    }

    /// <summary>
    /// Loads every partition on each call without the cache and compares table names
    /// case-insensitively; returns null when none matches.
    /// </summary>
    public async Task<partition> GetPartitionByTableAsync(string tableName)
    {
        // Query
        var partitions = await QueryPartitionsAsync();

        // Match
        return partitions.FirstOrDefault(
            item => item.tableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each stage runs only if the previous one found nothing: cache, then the base-type chain,
    /// then a query by entityType. Example: B derives from A, only A has a partition, and base
    /// types are allowed. The cache misses for B, the loop resolves A, and A's partition is cached
    /// under "partition"+B, so the next lookup for B is a cache hit.
    /// </summary>
    public async Task<partition> GetPartitionAsync(string objectType, bool basedTypeAllowed)
    {
        partition result;

        // Check cache
        result = GetCachedPartition(objectType);

        // A cached base-type mapping does not count when the type's own partition is required
        if (result != null && !basedTypeAllowed &&
            !string.Equals(result.entityType, objectType, StringComparison.OrdinalIgnoreCase))
        {
            result = null;
        }

        // Check based-on types
        if (result == null & basedTypeAllowed)
        {
            // An unknown type, or one that is not structured, yields a null base type, so the loop
            // is skipped.
            var baseType =
                ((schema.GetEntityType(objectType) as IEdmStructuredType)?.BaseType);

            while (baseType != null)
            {
                // The recursive call resolves the base type the same way, including its own bases
                // and the query, so the first base with any partition ends the walk.
                result = await GetPartitionAsync(baseType.FullTypeName(), true);

                // Found
                if (result != null)
                {
                    // Cache for mapping
                    CachePartition(objectType, result);

                    break;
                }

                baseType = baseType.BaseType;
            }
        }

        // Query
        if (result == null)
        {
            // Single quotes in the type name are doubled so the name stays inside the OData string
            // literal.
            var entities = await requestService.SearchFirstAsync(
                GraphPath.Partitions,
                null,
                new[] {new FilterOption("entityType eq '" + objectType?.Replace("'", "''") + "'")},
                ExecutionFlow.System,
                null);

            // A null result means no partition record exists for this type; null is returned and
            // nothing is cached.
            if (entities != null)
            {
                result = entities.ToDerivedType<partition>();

                // Cache
                CachePartition(objectType, result);
            }
        }

        return result;
    }

    public Task PostInitializeAsync()
    {
        return RegisterPartitionsAsync();
    }

    public async Task RegisterPartitionsAsync()
    {
        if (databaseMetadata.IsArchive)
        {
            logger.Info("Registerting partitions for archive database " + databaseMetadata.DatabaseName);
        }

        // Query all partitions
        var existing = await QueryPartitionsAsync();

        // Each partition is registered on its own. A failure is logged as a warning and the loop
        // moves on, so one broken partition does not stop the others from being registered and
        // cached.
        foreach (var partition in existing)
        {
            try
            {
                // Register
                await RegisterPartitionAsync(partition);

                // Cache for mapping
                CachePartition(partition.entityType, partition);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to register partition schema: " + partition.entityType + ":" + partition.name, e);
            }
        }
    }

    /// <summary>
    /// The steps depend on their order: the record is stored first, the modeler builds from that
    /// stored entity, registration uses its table name, and the schema refresh comes last so it
    /// includes the new registration.
    /// </summary>
    private async Task<partition> CreatePartitionAsync(string entityType)
    {
        logger.Info("Creating a partition. Type: " + entityType);

        // Persist object, create physical tables
        var entity = await requestService.CreateAsync<partition>(
            GraphPath.Partitions,
            new partition {entityType = entityType, name = entityType, builtIn = true},
            ExecutionFlow.System,
            null);

        // Create modeler
        await partitionModeler.CreateAsync(entity);

        // Register
        await RegisterPartitionAsync(entity);

        // Refresh schema cache
        await schemaService.UpdateAsync();

        return entity;
    }

    public Task UpgradeAsync(IDatabaseModeler dbmodeler)
    {
        return partitionModeler.UpgradeAsync(dbmodeler);
    }

    public async Task<IEnumerable<partition>> QueryPartitionsAsync()
    {
        // Query all partitions
        return await requestService.SearchAllAsync<partition>(
            GraphPath.Partitions,
            null,
            null,
            ExecutionFlow.System,
            null);
    }

    /// <summary>
    /// A null result from RegisterEntityAsync ends the method before the navigation and link steps.
    /// The history link is created only when no versionHistory reference from the table to
    /// HistoryRecords exists, so registering again at each startup adds no duplicate definitions.
    /// </summary>
    private async Task RegisterPartitionAsync(partition partition)
    {
        // Registered already (or robust entity is misisng), no need to proceed
        if (await schemaRegistry.RegisterEntityAsync(
            partition.tableName,
            partition.entityType,
            "history",
            displayTypes.GetDisplayType(partition.entityType)) == null)
        {
            return;
        }

        AddRootNavigation(partition.entityType);

        // History Records link
        if (linkService
            .GetReference(partition.tableName, "versionHistory", "HistoryRecords") == null)
        {
            // Joins the partition table to HistoryRecords through lastStateId, stored in
            // HistoryLinks, with cascade delete; a new GUID identifies the definition.
            var linkInfo =
                new LinkDefinition
                {
                    Flags = LinkFlags.CascadeDelete,
                    LeftType = partition.tableName,
                    RightKey = "lastStateId",
                    Relation = "versionHistory",
                    RightType = "HistoryRecords",
                    UniqueId = Guid.NewGuid(),
                    LinkTable = "HistoryLinks"
                };
            await linkService.CreateDefinitionAsync(linkInfo);
        }
    }

    /// <summary>
    /// Entries are permanent and keyed by "partition" plus the type name; a type may map to a base
    /// type's partition.
    /// </summary>
    private void CachePartition(string objectType, partition partition)
    {
        cacheService.SetPermanent("partition" + objectType, partition);
    }

    private partition GetCachedPartition(string objectType)
    {
        cacheService.TryGetValue(
            "partition" + objectType,
            out partition item);

        return item;
    }

    /// <summary>
    /// Gives historyRoot a collection navigation property to the entity type, named by its full
    /// name, unless a navigation property with that element type is already declared; a repeat call
    /// only logs at debug level.
    /// </summary>
    private void AddRootNavigation(string objectType)
    {
        var rootType = schema.GetEntityType("cyverex.graph.historyRoot");
        var navigator = schema.GetEntityType(objectType);

        // If does not exist, add navigation property
        if (!rootType.DeclaredProperties.Any(
            item =>
                item.PropertyKind == EdmPropertyKind.Navigation &&
                item.Type.Definition.AsElementType() == navigator))
        {
            schemaService.AddNavigationProperty(
                "cyverex.graph.historyRoot",
                navigator.FullName(),
                navigator.FullName(),
                EdmMultiplicity.Many);

            logger.Info("Registering history entity set " + navigator.FullName());
        }
        else
        {
            logger.Debug("History entity set " + navigator.FullName() + " is already registered");
        }
    }

    #endregion
}
