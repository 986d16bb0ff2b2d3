/*
 * Serves read-only graph requests whose path starts with "archive" by spreading them over several
 * attached archive databases. Each archive has its own dependency-injection container, built from
 * the host's service registrations plus that database's settings and kept in a dictionary keyed by
 * archive id. Search sends the same query to every archive in parallel and merges the sorted
 * pages. A combined skip token records how far each archive has been read, so later pages resume
 * each one at its own offset. Queries hold a shared read lock, and AddArchivesAsync takes the
 * write lock while it swaps archives in and out.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.VisualStudio.Threading;
using System.Collections;
using IServiceProvider = System.IServiceProvider;

namespace Cyverex.ServiceManager.Storage;

public class ArchiveProvider : IGraphProvider, IArchiveProvider
{
    /// <summary>
    /// Maps each archive id to the container that owns that archive's repository. It is changed
    /// only by AddArchivesAsync under the write lock.
    /// </summary>
    private Dictionary<string, ServiceProvider> _serviceProviders = new();
    /// <summary>
    /// Read lock for every query method and write lock for AddArchivesAsync, so no search walks the
    /// dictionary while archives are added or disposed.
    /// </summary>
    private readonly AsyncReaderWriterLock _lock = new();

    private readonly ILog _logger;
    private readonly IServiceCollection _services;
    private readonly ISchema _schema;
    private readonly IDatabaseConnectionService _dbConnectionService;
    private readonly IEntitySchemaRegistry _entitySchemaRegistry;
    private readonly IQueryFactory _queryFactory;

    public ArchiveProvider(IServiceCollection services, ISchema schema, IQueryFactory queryFactory, IDatabaseConnectionService dbConnectionService, IEntitySchemaRegistry entitySchemaRegistry, ILog logger)
    {
        _logger = logger;
        _services = services;
        _schema = schema;
        _queryFactory = queryFactory;
        _dbConnectionService = dbConnectionService;
        _entitySchemaRegistry = entitySchemaRegistry;
    }

    /// <summary>
    /// Matches when the first literal path segment equals "archive", ignoring case under the
    /// current culture.
    /// </summary>
    public bool IsResponsible(Request request)
     => string.Compare(request.Path.FirstLiteral, "archive", StringComparison.CurrentCultureIgnoreCase) == 0;

    public async Task SearchAsync(SearchRequest request)
    {
        // Repeats merged pages until no archive has more data or at least Top items are collected.
        // With Top 0 the loop body runs once. Pages are added whole, so the total can go past Top.
        using (await _lock.ReadLockAsync())
        {
            var mergedResult = new List<GraphObject>();

            do
            {
                var (res, skipToken) = await ReadMergedPageAsync(request);

                mergedResult.AddRange(res);

                // Feeds the new combined token back into the request, so the next round resumes
                // each archive where the last merge stopped.
                request.QueryOptions.SkipToken = skipToken;
            }
            while (request.QueryOptions.SkipToken != null && mergedResult.Count < request.QueryOptions.Top);

            // A next link is produced only while a skip token remains, meaning some archive still
            // has unmerged or unread rows.
            var result = new CollectionSearchResultsEnumerator(mergedResult, request.QueryOptions.SkipToken == null ? null : CreateNextLink(request.QueryOptions.SkipToken));
            request.SetResult(result);
        }
    }

    private async Task<(List<GraphObject> MergedResult, string Skip)> ReadMergedPageAsync(SearchRequest request)
    {
        var enumeratorDatas = await ArchivesDict.ParallelSelectAsync(x => SearchArchiveAsync(request, x.Key, x.Value));

        // The comparer follows the request's order option, so merging keeps the same sort order
        // the archives used.
        var (mergedResult, skip) = await MergeEnumerators(enumeratorDatas, request.QueryOptions, new GraphObjectComparer(request.QueryOptions.Order));

        return (mergedResult, skip);
    }

    private async Task<EnumeratorData> SearchArchiveAsync(SearchRequest request, string archiveId, IUntypedRepository repository)
    {
        var archiveRequest = CreateArchiveSearchRequest(request, archiveId);

        await repository.SearchAsync(archiveRequest);

        var reader = new OnePageSearchResultReader(archiveRequest.GetResponse().Items);

        // Keeps the offset this archive was searched from, so MergeEnumerators can add the merged
        // count to it.
        return new EnumeratorData { ArchiveId = archiveId, Reader = reader, Skip = archiveRequest.QueryOptions?.Skip ?? 0 };
    }

    private async Task<(List<GraphObject> MergedResult, string Skip)> MergeEnumerators(IEnumerable<EnumeratorData> readers, IQueryOptions queryOptions, IComparer<GraphObject> comparer)
    {
        // Only the last item of each non-empty page matters here. The smallest of these is the
        // furthest point up to which every archive's page is complete.
        var contexts = await readers.ParallelSelectAsync(x => x.Reader.ToListAsync());

        //find minimum value where at least on archive reached the end of its page content
        GraphObject min = null;

        foreach (var context in contexts.Where(x => x.Count > 0))
        {
            if (comparer.Compare(context[context.Count - 1], min) < 0)
            {
                min = context[context.Count - 1];
            }
        }

        var mergedResult = new List<GraphObject>();
        var skipList = "";

        bool anyNextLinkAvailable = false;

        foreach (var reader in readers)
        {
            var readResults = await reader.Reader.ToListAsync();
            var totalRead = readResults.Count;

            // Keeps only items not after that bound. Anything later might sort after rows another
            // archive has not returned yet, so it is left for the next page.
            readResults = readResults.TakeWhile(x => (comparer.Compare(x, min) <= 0)).ToList();

            var readMerged = readResults.Count;

            // Example: archive A searched from offset 10 with 3 of its 5 items merged adds
            // "A:13,", and its next search starts at 13.
            skipList += $"{reader.ArchiveId}:{readMerged + reader.Skip},";

            mergedResult.AddRange(readResults);

            // More pages exist if this archive held back items or its own reader reports a next
            // link.
            anyNextLinkAvailable = anyNextLinkAvailable || (totalRead != readMerged || !string.IsNullOrEmpty(reader.Reader.GetNextLink()));
        }

        // Each archive's list is sorted, but they are appended one after another, so the combined
        // list must be sorted again.
        mergedResult.Sort(comparer);

        return (mergedResult, anyNextLinkAvailable ? CreateSkipToken(queryOptions, skipList) : null);
    }

    private SearchRequest CreateArchiveSearchRequest(SearchRequest request, string archiveId)
    {
        var queryOptions = request.QueryOptions;

        // A combined token from an earlier page is decoded into a query string and parsed against
        // this request's path to rebuild the options.
        if (!string.IsNullOrEmpty(queryOptions?.SkipToken))
        {
            string decoded = queryOptions.SkipToken.DecodeSkipToken();

            queryOptions = _queryFactory.CreateOptions(request.Path.ToString(true) + '?' + decoded, options: (IEnumerable<QueryOption>)null);

            // Picks this archive's "id:offset" entry. An archive with no entry keeps whatever Skip
            // the parsed options carry, and a non-numeric offset makes int.Parse throw.
            string skip = queryOptions.SkipToken?.Split(',').FirstOrDefault(x => x.StartsWith($"{archiveId}:"));
            if (skip != null)
            {
                queryOptions.Skip = int.Parse(skip.Substring($"{archiveId}:".Length));
            }

            // The per-archive request must not carry the combined token, because the archive's
            // repository would not understand it.
            queryOptions.SkipToken = null;

            // Restores the caller's page size when one was given, overriding any Top stored in the
            // token.
            if (request.QueryOptions.Top != 0)
            {
                queryOptions.Top = request.QueryOptions.Top;
            }
        }

        return request.TargetType switch
        {
            TargetType.Entity => new SearchRequest(queryOptions),

            TargetType.Navigation => new SearchNavigationRequest(queryOptions),

            _ => new SearchRequest(queryOptions),
        };
    }

    private static string CreateSkipToken(IQueryOptions queryOptions, string skipList)
    {
        // Rebuilds the current query options, replacing any earlier skip token with the new list,
        // then joins them with '&' and encodes the result. CreateArchiveSearchRequest reverses
        // this.
        var opts = queryOptions.Build().ToList();

        var currentSkip = opts.OfType<SkipTokenOption>().FirstOrDefault();
        if (currentSkip is not null)
        {
            opts.Remove(currentSkip);
        }

        opts.Add(new SkipTokenOption(skipList));
        return string.Join('&', opts.Select(item => item.ToString())).EncodeSkipToken();
    }

    private static string CreateNextLink(string skipToken) => $"?{new SkipTokenOption(skipToken)?.ToString()}";

    public async Task CountAsync(CountRequest request)
    {
        using (await _lock.ReadLockAsync())
        {
            // Every archive gets the same unmodified options, and the total is the sum of the
            // per-archive counts.
            var counts = await Archives.ParallelSelectAsync(x => GetCountAsync(x, request.QueryOptions));

            request.SetResult(counts.Sum());
        }

    }
    private static async Task<long> GetCountAsync(IUntypedRepository repository, IQueryOptions options)
    {
        var archiveRequest = new CountRequest(options);

        await repository.CountAsync(archiveRequest);

        return archiveRequest.GetResponse().Count;
    }

    public async Task GetAsync(GetObjectRequest request)
    {
        using (await _lock.ReadLockAsync())
        {
            // Tries archives in dictionary order. The first one returning a non-null entity wins,
            // and exceptions are swallowed so a failing archive is passed over.
            foreach (var repository in Archives)
            {
                try
                {
                    // Each archive gets a fresh request, so a result or failure set on one
                    // archive's request never reaches the caller's request.
                    var cloned = CloneRequest(request);
                    await repository.GetAsync(cloned);

                    var entity = ((EntityRequestResponse)cloned.GetResponse())?.Item;
                    if (entity != null)
                    {
                        request.SetResult(entity);

                        return;
                    }
                }
                catch
                {
                    /// Intentionally left blank  
                }
            }

            // Reached only when no archive returned the object.
            throw new NotFoundException(string.Format(Errors.Provider_ObjectNotFound, request.Path));
        }
    }

    /// <summary>
    /// Keeps the request kind, entity or navigation, so the repository can tell how to resolve it.
    /// Any other kind yields null.
    /// </summary>
    private static GetObjectRequest CloneRequest(GetObjectRequest request)
    {
        switch (request)
        {
            case GetEntityRequest:
                return new GetEntityRequest(request.QueryOptions);

            case GetNavigationRequest:
                return new GetNavigationRequest(request.QueryOptions);

            default:
                return null;
        }
    }

    public async Task GetStreamAsync(GetEntityStreamRequest request)
    {
        using (await _lock.ReadLockAsync())
        {
            foreach (var repository in Archives)
            {
                try
                {
                    // Same first-match search as GetAsync, with the read-only flag carried into
                    // each cloned stream request.
                    var cloned = new GetEntityStreamRequest(request.QueryOptions, request.ReadOnly);

                    await repository.GetStreamAsync(cloned);

                    var stream = cloned.GetResponse().Stream;
                    if (stream != null)
                    {
                        request.SetResult(stream);
                        return;
                    }
                }
                catch
                {
                    /// Intentionally left blank  
                }
            }

            throw new NotFoundException(string.Format(Errors.Provider_ObjectNotFound, request.Path));
        }
    }

    public Task ExecuteAsync(ActionRequest request)
        => Task.CompletedTask;

    /// <summary>
    /// Archives are read-only, so create, delete and modify are refused.
    /// </summary>
    public Task CreateAsync(CreateRequest request)
        => throw new ForbiddenException();

    public Task DeleteAsync(DeleteRequest request)
        => throw new ForbiddenException();

    public Task ModifyAsync(ModifyRequest request)
        => throw new ForbiddenException();

    public Task BatchAsync(BatchRequest request)
        => throw new NotImplementedException();

    private ServiceProvider BuildServiceProvider(DataBaseSettings settings)
    {
        // Copies every host registration into a new collection, so each archive gets separate
        // singletons on top of the same service set.
        var services = new ServiceCollection();

        foreach (var service in _services)
        {
            services.Add(service);
        }

        // Only the connection string and retry errors are taken from the archive's settings.
        services.Configure<DataBaseSettings>(c =>
        {
            c.ConnectionString = settings.ConnectionString;
            c.RetryErrors = settings.RetryErrors;
        });

        // Registered after the copied descriptors, so with this container these later
        // registrations are the ones resolved for schema and logger.
        services.AddSingleton((IServiceProvider x) => _schema);
        services.AddSingleton(_logger);

        return services.BuildServiceProvider();
    }

    public async Task<archiveDatabase[]> AddArchivesAsync(IEnumerable<archiveDatabase> databases)
    {
        using (await _lock.WriteLockAsync())
        {
            // Reconciles to the given set. Ids missing from it are disconnected, new ids are
            // connected, and ids already attached are kept untouched. Duplicate ids count once.
            var newKeys = databases.Select(x => x.id).ToHashSet();
            var failed = new HashSet<string>();

            string[] disconnected = _serviceProviders.Keys.Except(newKeys).ToArray();
            string[] connect = newKeys.Except(_serviceProviders.Keys).ToArray();

            foreach (var key in disconnected)
            {
                var serviceProvider = _serviceProviders[key];
                _serviceProviders.Remove(key);

                // Removed from the dictionary before disposal, so nothing resolved later can reach
                // a disposed container.
                await serviceProvider.DisposeAsync();
            }

            foreach (var key in connect)
            {
                var dbSettings = _dbConnectionService.GetSettings(databases.First(x => x.id == key).GetDatabaseTargetName());
                var serviceProvider = BuildServiceProvider(dbSettings);
                try
                {
                    // A new archive is added only after its link definitions and all host entity
                    // schemas are registered in its own container. Any failure logs, records the
                    // id and disposes the container.
                    await serviceProvider.GetRequiredService<ILinkService>().RegisterDefinitionsAsync();

                    var entityRegistry = serviceProvider.GetRequiredService<IEntitySchemaRegistry>();
                    foreach (var entity in _entitySchemaRegistry.GetEntities<IEntitySchema>())
                    {
                        await entityRegistry.RegisterEntityAsync(entity.TableName, entity.EntityTypeName, entity.Namespace);
                    }

                    _serviceProviders.Add(key, serviceProvider);
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed attaching database " + key, ex);

                    failed.Add(key);

                    await serviceProvider.DisposeAsync();
                }
            }

            // Returns the input entries whose connection failed, including every entry that shares
            // a failed id.
            return databases.Where(x => failed.Contains(x.id)).ToArray();
        }
    }

    /// <summary>
    /// Repositories are resolved from the containers on each access rather than stored.
    /// </summary>
    private IEnumerable<IUntypedRepository> Archives => _serviceProviders.Select(x => x.Value.GetRequiredService<IUntypedRepository>());
    private Dictionary<string, IUntypedRepository> ArchivesDict => _serviceProviders.ToDictionary(x => x.Key, x => x.Value.GetRequiredService<IUntypedRepository>());

}
