/*
 * Reads current ("live") entities through the request service, choosing a property selection for
 * each entity type, and passes the results through the entity adapter. Single reads get their
 * options from GetOptionsAsync, which adds the cached backup selection and, if asked for, a delta
 * option. Page reads can strip properties that the reader's own selection did not ask for.
 * ProcessLiveEntities keeps a TypeCache per key of what each job recently read, so entities from
 * an earlier read can be patched with property values seen by reads that started later. In that
 * cache a TypeCache maps an original id to a LiveEntityHistory of LiveEntity entries, and each
 * entry carries the EntityReadParams of its read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;

namespace Cyverex.ServiceManager.Backup;

public partial class LiveEntityReader : ILiveEntityReader
{
  private readonly IRequestService requestService;
  private readonly IQueryFactory queryFactory;
  private readonly IDefaultBackupJobs defaultJobs;
  /// <summary>
  /// Entities of this type, or of any type derived from it, are always read with a full "*"
  /// selection.
  /// </summary>
  private readonly IEdmEntityType adDirObjType;
  private readonly IManagementSystems managementSystems;
  private readonly IEntityAdapter entityAdapter;
  private readonly IBackupLocker backupLocker;
  private readonly ILog logger;
  /// <summary>
  /// Names left out of the merge in UpdateReadProps: every structural property of the base entity
  /// type except deletedDateTime and objectLocations, which can therefore still be taken from later
  /// reads.
  /// </summary>
  private readonly HashSet<string> ignoredMergeProps;
  /// <summary>
  /// Property selection for each entity type, filled lazily by GetSelectionAsync; a null selection
  /// is stored too, so the lookup is not repeated for that type.
  /// </summary>
  private readonly ConcurrentDictionary<IEdmEntityType, string[]> backupProps = new();
  /// <summary>
  /// One TypeCache for each key passed to ProcessLiveEntities, created on first use.
  /// </summary>
  private readonly ConcurrentDictionary<string, TypeCache> readEntities = new();

  public LiveEntityReader(ISchema schema, IRequestService requestService, IManagementSystems managementSystems,
    IDefaultBackupJobs defaultJobs, IQueryFactory queryFactory, IEntityAdapter entityAdapter, IBackupLocker backupLocker,
    ILog logger)
  {
    this.logger = logger;
    this.queryFactory = queryFactory;
    this.requestService = requestService;
    this.defaultJobs = defaultJobs;
    this.managementSystems = managementSystems;
    this.entityAdapter = entityAdapter;
    this.backupLocker = backupLocker;
    adDirObjType = schema.GetEntityType("microsoft.ad.directoryObject");
    ignoredMergeProps = schema.GetStructuralProps(schema.GetEntityType("cyverex.graph.entity"))
      .Where(item => item != "deletedDateTime" && item != "objectLocations")
      .ToHashSet();
  }

  /// <summary>
  /// Returns null for a null path or when the request yields nothing; the suppressAnyError flag is
  /// handed on to the request service, and a missing entity is only logged at info level.
  /// </summary>
  public async Task<GraphObject> TryGetAsync(IRequestPath path, bool suppressAnyError = true, bool useDelta = false)
  {
    if (path == null)
    {
      return null;
    }

    var queryOptions = await GetOptionsAsync(path, useDelta);
    var entity =
      await requestService.TryGetAsync(path.ToString(true), options: queryOptions, suppressAnyError: suppressAnyError);
    if (entity == null)
    {
      logger.Info($"Live entity {path} is not available");
    }

    return entity;
  }

  /// <summary>
  /// An empty string returns null before any path is built.
  /// </summary>
  public async Task<GraphObject> TryGetAsync(string path, bool suppressAnyError = true, bool useDelta = false)
  {
    if (path.IsEmpty())
    {
      return null;
    }

    var requestPath = queryFactory.CreatePath(path);
    return await TryGetAsync(requestPath, suppressAnyError, useDelta);
  }

  /// <summary>
  /// Unlike TryGetAsync there is no empty-string guard here, so the string goes straight to the
  /// query factory.
  /// </summary>
  public async Task<GraphObject> GetAsync(string path, bool useDelta = false)
  {
    var requestPath = queryFactory.CreatePath(path);
    return await GetAsync(requestPath, useDelta);
  }

  /// <summary>
  /// Any failure, including one raised while building the options, is logged as a warning and
  /// rethrown unchanged.
  /// </summary>
  public async Task<GraphObject> GetAsync(IRequestPath path, bool useDelta = false)
  {
    try
    {
      var queryOptions = await GetOptionsAsync(path, useDelta);
      return await requestService.GetAsync(path.ToString(true), options: queryOptions);
    }
    catch (Exception ex)
    {
      logger.Warn($"Failed to get live entity {path}: {ex.Message}");
      throw;
    }
  }

  /// <summary>
  /// Reads one page from the reader; Completed is stamped right after that read, so the params
  /// record how long the read took.
  /// </summary>
  public async Task<IEnumerable<GraphObject>> ReadAdaptedItemsAsync(IPageReader reader, bool strictSelection,
    IJobActionContext actionContext)
  {
    actionContext.ThrowIfCancellationRequested();
    // The reader's own select values, if it has any, become the selection that strict stripping
    // checks against.
    var defaultSelection = reader.DefaultOptions.OfType<SelectOption>().FirstOrDefault()?.Values;
    var readParams = new EntityReadParams(actionContext, defaultSelection);
    var entities = await reader.ReadNextAsync();
    readParams.Completed = DateTime.UtcNow;
    actionContext.ThrowIfCancellationRequested();
    if (!entities.Any())
    {
      return entities;
    }

    // Selection is empty when the reader had no select or only "*", so in those cases nothing is
    // stripped even in strict mode.
    if (strictSelection && readParams.Selection.Any())
    {
      // remove any not selected props which are wrongly read
      foreach (var entity in entities)
      {
        var undesiredProps = entity.GetPropertyNames()
          .Where(a => !readParams.IsSelected(a.Split("@").First()))
          .ToArray();

        // cleanup undesired prop's
        if (undesiredProps.Any())
        {
          undesiredProps.ForEach(a => entity.Remove(a));
        }
      }
    }

    entities = entityAdapter.AdaptEntities(entities);
    return entities;
  }

  public async Task<IEnumerable<GraphObject>> ReadAdaptedItemsAsync(IEnumerable<string> paths,
    IEnumerable<QueryOption> options, IJobActionContext actionContext)
  {
    if (paths == null || !paths.Any())
    {
      return Enumerable.Empty<GraphObject>();
    }

    // Any $top option is dropped, and the remaining options are sent with every request in the
    // loop below.
    options = options.Where(a => !a.Name.Is("$top"));
    var result = new List<GraphObject>(paths.Count());

    // Paths that return nothing are skipped, so the result can be shorter than paths; cancellation
    // is checked only after an entity has been added.
    foreach (var path in paths)
    {
      var entity = await requestService.TryGetAsync(path, options: options);
      if (entity != null)
      {
        result.Add(entityAdapter.AdaptEntity(entity));
        actionContext.ThrowIfCancellationRequested();
      }
    }

    return result;
  }

  /// <summary>
  /// The backup selection of the path's type, and the delta option when a delta read is asked for.
  /// </summary>
  private async Task<IEnumerable<QueryOption>> GetOptionsAsync(IRequestPath path, bool useDelta)
  {
    var options = new List<QueryOption>();
    var selection = await GetSelectionAsync(path);
    if (selection != null)
    {
      options.Add(selection);
    }

    if (useDelta)
    {
      options.Add(new DeltaOption());
    }

    return options;
  }

  /// <summary>
  /// Directory-object types bypass the cache. Any other type asks the default backup jobs once for
  /// the property selection of the management system that owns the path. If two calls race on a new
  /// type, both query, and TryAdd keeps the first value.
  /// </summary>
  private async Task<SelectOption> GetSelectionAsync(IRequestPath path)
  {
    if (path.EntityType.IsOrInheritsFrom(adDirObjType))
    {
      return new SelectOption("*");
    }

    if (!backupProps.TryGetValue(path.EntityType, out var selection))
    {
      // Load management system of the path
      var system = await managementSystems.TryGetSystemByEntityPathAsync(path);
      selection = await defaultJobs.GetPropertySelectionAsync(system, path.EntityType);
      backupProps.TryAdd(path.EntityType, selection);
    }

    return selection == null ? null : new SelectOption(selection);
  }

  /// <summary>
  /// For a non-empty key and entity list, returns the entities, optionally merged with newer reads
  /// from other jobs, and records this read in the key's cache. The cache object serves as the
  /// lock, so reads sharing a key are serialized while the merge and the recording run.
  /// </summary>
  private IEnumerable<GraphObject> ProcessLiveEntities(string key, EntityReadParams readParams,
    IEnumerable<GraphObject> entities, bool updateWithRecent)
  {
    if (key.IsEmpty() || entities == null || !entities.Any())
    {
      return entities;
    }

    var cache = readEntities.GetOrAdd(key, _ => new TypeCache());
    lock (cache)
    {
      var updatedItems = entities;
      if (updateWithRecent)
      {
        // The cache then receives the entities as they were read, not these merged copies, so
        // later merges only ever see values that came from the service.
        updatedItems = UpdateReadProps(entities, cache, readParams);
      }

      // Add to cache
      cache.Add(entities, readParams);
      return updatedItems;
    }
  }
  
  
  /// <summary>
  /// For each entity, takes the history entries of other readers whose read started after this one,
  /// in start order, and copies over every selected, non-ignored property whose value differs, so
  /// the latest-started read wins. Example: this read started at 10:00 with displayName "A",
  /// another job's read started at 10:02 with "B" and a third at 10:05 with "C"; the result is a
  /// clone holding "C". Entities with nothing to merge are returned as they came.
  /// </summary>
  private IEnumerable<GraphObject> UpdateReadProps(IEnumerable<GraphObject> entities, TypeCache entityCache,
    EntityReadParams readParams)
  {
    var result = new List<GraphObject>();
    foreach (var storedEntity in entities)
    {
      GraphObject updated = null;
      // GetHistory also creates an empty history for an id it sees for the first time.
      var history = entityCache.GetHistory(storedEntity);
      if (history != null)
      {
        var hasItems = history.Items?.Any();
        if (hasItems == true)
        {
          var latestRead = history.Items.Where(a => a.ReadParams.ReaderId != readParams.ReaderId && a.ReadParams.Started > readParams.Started)
            .OrderBy(a => a.ReadParams.Started);
          if (latestRead.Any())
          {
            foreach (var item in latestRead)
            {
              foreach (var keyPair in item.Props)
              {
                if (!ignoredMergeProps.Contains(keyPair.Key) && readParams.IsSelected(keyPair.Key) && storedEntity.Get(keyPair.Key) != keyPair.Value)
                {
                  // The clone is made once, on the first differing property, so the input entity
                  // itself is never changed.
                  updated ??= storedEntity.Clone();
                  updated.Set(keyPair.Key, keyPair.Value);
                  logger.Warn($"Updated live Prop: {keyPair.Key} Entity: {updated} Read0: {item.ReadParams.Started} - {item.ReadParams.Completed} ({item.ReadParams.ReaderName}) Read1: {readParams.Started} - {readParams.Completed} ({readParams.ReaderName})");
                }
              }
            }
          }
        }
      }
      
      if (updated != null)
      {
        logger.Warn($"Updated read live entity {updated}");
        result.Add(updated);
        continue;
      }

      result.Add(storedEntity);
    }

    return result;
  }

  /// <summary>
  /// Describes one read: when it started and completed, which job made it, and which properties it
  /// selected.
  /// </summary>
  internal class EntityReadParams
  {
    private static readonly HashSet<string> EmptySelection = new();

    internal EntityReadParams(IJobActionContext context, IEnumerable<string> selection)
    {
      Started = DateTime.UtcNow;
      ReaderId = context?.JobContext?.JobId;
      ReaderName = context?.JobContext?.Name;
      // A null or empty selection counts as default, and a selection made only of "*" counts as
      // all. In both cases Selection is the shared empty set and IsSelected returns true for every
      // name. Otherwise names match ignoring case, so ["id","DisplayName"] selects "displayName".
      DefaultSelected = selection == null || !selection.Any();
      AllSelected = selection != null && selection.Any() && selection.All(a => a.Is("*"));
      Selection = DefaultSelected || AllSelected
        ? EmptySelection
        : selection?.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    internal bool DefaultSelected { get; }
    internal bool AllSelected { get; }

    internal bool IsSelected(string name)
    {
      return AllSelected || DefaultSelected || Selection.Contains(name);
    }

    internal string ReaderId { get; }
    internal string ReaderName { get; }
    internal HashSet<string> Selection { get; }
    internal DateTime Started { get; }
    internal DateTime Completed { get; set; }

    public override string ToString()
    {
      return $"Reader: {ReaderName} Started: {Started} Completed: {Completed}";
    }
  }

  internal class LiveEntity
  {
    internal EntityReadParams ReadParams { get; set; }
    internal GraphObject Props { get; set; }
  }

  internal class LiveEntityHistory
  {
    internal List<LiveEntity> Items { get; set; } = new List<LiveEntity>();

    /// <summary>
    /// Completed time of the newest entry, or DateTime.MinValue for an empty history; Cleanup uses
    /// it to rank histories.
    /// </summary>
    internal DateTime LastUpdate =>
      Items.OrderByDescending(a => a.ReadParams.Completed)
        .FirstOrDefault()?.ReadParams.Completed ?? DateTime.MinValue;

    /// <summary>
    /// Entries whose ReadParams is null match a null readerId and are removed with it.
    /// </summary>
    internal void RemoveByReader(string readerId)
    {
      Items.RemoveAll(a => a.ReadParams?.ReaderId == readerId);
    }
  }

  /// <summary>
  /// Cache of recent reads keyed by original id. It has no synchronization of its own;
  /// ProcessLiveEntities locks it.
  /// </summary>
  internal class TypeCache
  {
    private static readonly TimeSpan MaxTime = TimeSpan.FromMinutes(15);
    private const int MaxItems = 1000;

    internal Dictionary<string, LiveEntityHistory> Entities { get; private set; }

    /// <summary>
    /// An entity without an original id gets no history (null), so it is never cached or merged.
    /// </summary>
    internal LiveEntityHistory GetHistory(GraphObject entity)
    {
      var original = entity?.GetOriginalId();
      if (original.IsEmpty())
      {
        return null;
      }

      Entities ??= new Dictionary<string, LiveEntityHistory>();
      if (!Entities.TryGetValue(original, out var latest))
      {
        latest = new LiveEntityHistory();
        Entities.TryAdd(original, latest);
      }

      return latest;
    }

    internal LiveEntityHistory Add(GraphObject entity, EntityReadParams readParams)
    {
      var changes = GetHistory(entity);
      if (changes == null)
      {
        return changes;
      }

      // Set the latest
      if (changes.Items.Any())
      {
        // Replaces this reader's earlier entry, so each reader keeps only its latest read of the
        // entity.
        changes.RemoveByReader(readParams.ReaderId);
      }

      changes.Items.Add(new LiveEntity { Props = entity, ReadParams = readParams });
      return changes;
    }

    internal void Add(IEnumerable<GraphObject> liveItems, EntityReadParams readParams)
    {
      if (liveItems != null && liveItems.Any())
      {
        foreach (var live in liveItems)
        {
          Add(live, readParams);
        }
      }

      if (Entities != null)
      {
        Cleanup();
      }
    }

    /// <summary>
    /// Drops entries whose read completed more than 15 minutes ago, along with any history left
    /// without entries. If more than 1000 ids remain, it keeps the 1000 with the newest LastUpdate
    /// in a new dictionary.
    /// </summary>
    private void Cleanup()
    {
      var lowTime = DateTime.UtcNow - MaxTime;
      var removals = new List<string>();
      foreach (var entityChanges in Entities)
      {
        entityChanges.Value.Items.RemoveAll(a => a.ReadParams.Completed < lowTime);
        if (!entityChanges.Value.Items.Any())
        {
          removals.Add(entityChanges.Key);
        }
      }

      removals.ForEach(a => Entities.Remove(a));
      if (Entities.Count > MaxItems)
      {
        Entities = Entities.OrderByDescending(a => a.Value.LastUpdate).Take(MaxItems)
          .ToDictionary(a => a.Key, a => a.Value);
      }
    }
  }
}
