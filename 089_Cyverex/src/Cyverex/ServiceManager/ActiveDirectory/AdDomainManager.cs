/*
 * Resolves Active Directory domains, forests and partitions, caching connected domains and forest
 * details, and caching connection failures so that repeated lookups of a failing domain fail fast.
 * Domain lookups go through GetByIdAsync, which rethrows a cached failure or else caches the
 * AdDomain built by CreatePartitionByIdAsync. Forest details are built by FindForestAsync over one
 * connectable managed partition: it lists the crossRef entries under the configuration naming
 * context and reads each naming context, following the global catalog or a referral when needed.
 * Managed partitions come from the request service's domains path. All entries share the key
 * prefixes below, and RemoveCachedItems clears them on reset, update or delete.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using Microsoft.Extensions.Options;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading.Tasks;
using SearchRequest = System.DirectoryServices.Protocols.SearchRequest;
using SearchResponse = System.DirectoryServices.Protocols.SearchResponse;
using GraphExtension = Cyverex.ServiceManager.Schema.Contracts.Extensions.GraphExtension;
using IdExtension = Cyverex.ServiceManager.Schema.Contracts.Extensions.IdExtension;

namespace Cyverex.ServiceManager.ActiveDirectory;

/// <inheritdoc cref="IAdDomainManager"/>
internal sealed class AdDomainManager : IAdDomainManager, IManagementSystemCache
{
    /// <summary>
    /// Cache key for connected domains.
    /// </summary>
    private const string DomainKeyPrefix = "addomain_";

    /// <summary>
    /// Cache key for connected domains errors.
    /// </summary>
    private const string DomainFailedKeyPrefix = "addomain_failed_";

    /// <summary>
    /// Cache key for forests.
    /// </summary>      
    private const string ForestKeyPrefix = "forest_";

    /// <summary>
    /// Cache key for all forests.
    /// </summary>      
    private const string AllForestKeyPrefix = "adforests";

    /// <summary>
    /// Logger.
    /// </summary>
    private readonly ILog logger;

    /// <summary>
    /// Request service.
    /// </summary>
    private readonly IRequestService requestService;

    /// <summary>
    /// Connection service.
    /// </summary>
    private readonly IConnectionService connectionService;

    /// <summary>
    /// Cache service.
    /// </summary>
    private readonly ICacheService cacheService;

    /// <summary>
    /// Thread locker.
    /// </summary>
    private readonly INamedLocker namedLocker;

    /// <summary>
    /// Module settings.
    /// </summary>
    private readonly IOptions<ADSettings> settings;

    /// <summary>
    /// Creates instance of <see cref="AdDomainManager"/>.
    /// </summary>
    /// <param name="logger">Logger.</param>
    /// <param name="requestService">Request service.</param>
    /// <param name="cacheService">Cache service.</param>
    /// <param name="connectionService">Connection service.</param>
    /// <param name="namedLocker">Thread locker.</param>
    /// <param name="settings">Module settings.</param>
    public AdDomainManager(ILog logger,
                           IRequestService requestService,
                           ICacheService cacheService,
                           IConnectionService connectionService,
                           INamedLocker namedLocker,
                           IOptions<ADSettings> settings)
    {
        EnsureThat.EnsureArg.IsNotNull(logger, nameof(logger));
        EnsureThat.EnsureArg.IsNotNull(requestService, nameof(requestService));

        this.logger = logger;
        this.namedLocker = namedLocker;
        this.requestService = requestService;
        this.cacheService = cacheService;
        this.settings = settings;
        this.connectionService = connectionService;
    }

    /// <inheritdoc/>
    /// <exception cref="ArgumentNullException"><paramref name="id"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="id"/> is empty.</exception>
    public async Task<AdDomain> GetByIdAsync(string id)
    {
        // Null, empty and whitespace-only ids are rejected before any cache key is built.
        _ = EnsureThat.EnsureArg.IsFalse(string.IsNullOrWhiteSpace(id), nameof(id));

        var key = $"{DomainKeyPrefix}{id}";
        var failedKey = $"{DomainFailedKeyPrefix}{id}";

        // A null options value falls back to a fresh ADSettings, so both timeouts then come from
        // its defaults.
        var settings = this.settings.Value ?? new ADSettings();

        // A cached failure is rethrown before any connection attempt, so for FailureCacheTimeout a
        // failing domain is not reconnected on every call; ResetConnectionAsync, OnUpdate and
        // OnDelete clear this entry.
        var fex = cacheService.Get<Exception>(failedKey);
        if (fex is not null)
        {
            logger.Info($"Throwing last access failure. Domain ID: {id} Error: {fex.Message}");
            // Rethrows the very exception object held in the cache, so its stack trace is reset to
            // this point on each throw.
            throw fex;
        }
        try
        {
            // On a miss, CreatePartitionByIdAsync connects and the resulting AdDomain is kept for
            // CacheTimeout; GetForestControllersAsync and FindForestAsync reuse this entry to
            // avoid new connections.
            return await cacheService.GetOrAddAbsoluteAsync(
                key,
                () => CreatePartitionByIdAsync(id),
                settings.CacheTimeout);
        }
        catch (Exception ex)
        {
            // Any failure from the factory is stored for FailureCacheTimeout and then rethrown
            // unchanged, which makes the check above throw it on later calls.
            cacheService.SetAbsolute(failedKey, ex, settings.FailureCacheTimeout);
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<AdDomain?> TryGetByIdAsync(string? id)
    {
        try
        {
            // A null or blank id makes GetByIdAsync throw; that exception and any connection
            // failure are caught below, so the caller gets null.
            return await GetByIdAsync(id!);
        }
        catch (Exception ex)
        {
            logger.Debug($"Failed to get domain by id {id}: {ex.Message}");
        }

        return default;
    }

    /// <inheritdoc/>
    public async Task<AdDomain?> GetByEntityDistiguishedNameAsync(string distinguishedName, string? forestName = default)
    {
        EnsureThat.EnsureArg.IsNotEmptyOrWhiteSpace(distinguishedName);

        // Without a forest name every live forest is searched; with one, only that forest's cached
        // partitions, and a failed forest lookup yields null.
        var partition = await GetEntityPartitionAsync(distinguishedName, forestName);
        // Null both when no partition matches and when the matching partition's naming context
        // could not be read and no managed id filled its ContextId.
        if (partition?.ContextId is null)
        {
            return default;
        }

        return await TryGetByIdAsync(partition.ContextId);
    }

    /// <inheritdoc/>
    public async Task<Partition?> GetEntityPartitionAsync(string? distinguishedName, string? forestName = default)
    {
        if (distinguishedName is null)
        {
            return default;
        }

        IEnumerable<Partition>? partitions = null;

        if (string.IsNullOrEmpty(forestName))
        {
            partitions = await GetLivePartitionsAsync();
        }
        else
        {
            partitions = (await TryGetForestInfoAsync(forestName))?.Partitions;
        }

        // Longest context name first, so the most specific suffix wins: for
        // "CN=u,DC=child,DC=corp,DC=com", both "DC=corp,DC=com" and "DC=child,DC=corp,DC=com" are
        // suffixes, and the longer child domain is returned.
        return partitions?.OrderByDescending(x => x.ContextName.Length)
                          .FirstOrDefault(x => distinguishedName.EndsWith(x.ContextName, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc/>
    public Task<AdDomain?> TryGetByNameAsync(string? name)
    {
        return TryGetByPropertyAsync("name", name);
    }

    private async Task<AdDomain?> TryGetByPropertyAsync(string property, string? value)
    {
        try
        {
            // Single quotes in the value are doubled inside the quoted filter literal, so a'b
            // becomes 'a''b'.
            var queries = new QueryOption[] { new FilterOption($"{property} eq '{value?.Replace("'", "''")}'") };
            // RaiseException makes request errors throw; they land in the catch below, which logs
            // a warning and returns null.
            var partition = await requestService.SearchFirstAsync(GraphPath.Domains, default, queries, ExecutionFlow.RaiseException);

            if (partition is null)
            {
                return default;
            }

            // The found entry's id is resolved through the cached connection path, so a domain
            // that exists but cannot be connected also gives null.
            return await TryGetByIdAsync(partition.GetId());
        }
        catch (Exception ex)
        {
            logger.Warn($"Unable to find managed partition {value}", ex);
        }

        return default;
    }

    /// <inheritdoc/>
    public Task<IEnumerable<AdDomain>> GetForestDomainsAsync(string? forestName)
    {
        // Both this and GetAllDomainsAsync delegate to GetDomainsAsync, which returns an
        // error-carrying AdDomain for a partition that fails instead of skipping it.
        return GetDomainsAsync(forestName);
    }

    /// <inheritdoc/>
    public Task<IEnumerable<AdDomain>> GetAllDomainsAsync()
    {
        return GetDomainsAsync();
    }

    /// <inheritdoc/>
    public async Task<AdDomain> ConnectDomainAsync(string dnsName, string user, string password, string distinguishedName)
    {
        // Connects directly and wraps the result; nothing is written to the domain cache here.
        return new AdDomain(await connectionService.ConnectDomainAsync(dnsName, user, password, distinguishedName));
    }

    /// <inheritdoc/>
    public Task ResetConnectionAsync(string domainId)
    {
        // Clearing is synchronous; the next GetByIdAsync for this id reconnects instead of
        // returning a cached domain or a cached failure.
        RemoveCachedItems(domainId);
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    /// <exception cref="ArgumentNullException"><paramref name="id"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="id"/> is empty.</exception>
    /// <exception cref="NotFoundException">Domain is not found.</exception>
    public async Task<ForestInfo> GetDomainForestInfoAsync(string id)
    {
        // GetByIdAsync throws for an unknown or failing domain; otherwise the domain's ForestName
        // keys the forest lookup and filters its managed partitions.
        var targetDomain = await GetByIdAsync(id);
        return await GetForestInfoAsync(targetDomain.ForestName);
    }

    /// <inheritdoc/>
    public async Task<Partition?> TryGetPartitionAsync(string domainId)
    {
        try
        {
            // Any exception here or from GetForestInfoAsync is swallowed by the empty catch below,
            // so every failure becomes null.
            var connectDomain = await GetByIdAsync(domainId);
            if (connectDomain is null)
            {
                return default;
            }

            var forest = await GetForestInfoAsync(connectDomain.ForestName);
            if (forest is null)
            {
                return default;
            }

            // Picks the forest partition whose context name matches the domain's distinguished
            // name.
            return forest.Partitions?.FirstOrDefault(a => a.ContextName.Is(connectDomain.DistinguishedName));
        }
        catch { }

        return default;
    }

    /// <inheritdoc/>
    public async Task<ForestInfo> GetForestInfoAsync(string forestId)
    {
        var key = $"{ForestKeyPrefix}{forestId}";
        // Fast path without locking when the forest is already cached.
        var forest = cacheService.Get<ForestInfo>(key);
        if (forest is not null)
        {
            return forest;
        }

        // The named lock serialises builds of one forest: a concurrent caller waits here, then
        // finds the value in GetOrAddAbsoluteAsync instead of running FindForestAsync again. The
        // lock is released when the method returns.
        using var forestLock = await namedLocker.LockAsync(key);

        // Forest details are kept for a fixed three hours, independent of the CacheTimeout
        // setting.
        var expireTimeSpan = TimeSpan.FromHours(3);
        return await cacheService.GetOrAddAbsoluteAsync(
            key,
            async () => await FindForestAsync(forestId),
            expireTimeSpan);
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<Forest>> GetForestsAsync(string? id = default)
    {
        var expireTimeSpan = TimeSpan.FromHours(3);
        // The full forest list is built once under one key for three hours; the id filter is
        // applied afterwards, so every id reads the same entry.
        var forests = await cacheService.GetOrAddAbsoluteAsync(AllForestKeyPrefix, async () =>
        {
            var managedPartitions = await GetManagedPartitionsAsync();
            var managedForests = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var pt in managedPartitions)
            {
                // A partition with both forestId and forestName adds forestId to forestName;
                // otherwise its name serves as both. The dictionary ignores case, so two domains
                // of forest corp.com produce one Forest, with the last one written winning.
                if (pt.IsNotNullValue(nameof(managedPartition.forestId)) && pt.IsNotNullValue(nameof(managedPartition.forestName)))
                {
                    managedForests[pt.Get<string>(nameof(managedPartition.forestId), default)!] = pt.Get<string>(nameof(managedPartition.forestName), default)!;
                }
                else
                {
                    managedForests[pt.Get<string>(nameof(managedPartition.name), default)!] = pt.Get<string>(nameof(managedPartition.name), default)!;
                }
            }

            return managedForests.Select(forest => new Forest() { Id = forest.Key, Name = forest.Value }).ToArray();
        }, expireTimeSpan);

        // A null or empty id returns every forest; otherwise the match on Id ignores case.
        return string.IsNullOrEmpty(id) ? forests : forests.Where(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<AdController>> GetControllersAsync(string domainId)
    {
        // Throws when the domain cannot be connected, including a cached failure.
        var targetDomain = await GetByIdAsync(domainId);
        return await connectionService.GetControllersAsync(targetDomain);
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<AdController>> GetForestControllersAsync(string forestName)
    {
        var managedPartitions = await GetManagedPartitionsAsync(forestName);
        if (!managedPartitions.Any())
        {
            return Enumerable.Empty<AdController>();
        }

        // A domain already in the cache is preferred to avoid a new connection; only when none is
        // cached are the partitions tried in order until one connects.
        var forestDomain = managedPartitions.Select(a => cacheService.Get<AdDomain>($"{DomainKeyPrefix}{a.GetId()}")).FirstOrDefault(a => a is not null);
        if (forestDomain is null)
        {
            foreach (var pt in managedPartitions)
            {
                // TryGetByIdAsync turns a failure into null, so the loop moves on; each failure is
                // also cached by GetByIdAsync.
                forestDomain = await TryGetByIdAsync(pt.GetId());
                if (forestDomain is not null)
                {
                    break;
                }
            }
        }

        if (forestDomain is null)
        {
            return Enumerable.Empty<AdController>();
        }

        return await connectionService.GetForestControllersAsync(forestDomain);
    }

    /// <inheritdoc/>
    public async Task<ForestInfo?> TryGetForestInfoAsync(string forestId)
    {
        try
        {
            return await GetForestInfoAsync(forestId);
        }
        catch (Exception ex)
        {
            logger.Warn($"Unable to get forest '{forestId}' details", ex);
        }

        return default;
    }

    /// <inheritdoc/>
    public async Task<ReadOnlyDomain?> TryGetUnreachableAsync(string id)
    {
        var partitions = await GetLivePartitionsAsync();
        // Only partitions with a context id can match, since the id comparison needs one.
        var partition = partitions.FirstOrDefault(a => a.ContextId is not null && a.ContextId.IsIdEqual(id));

        if (partition is null)
        {
            return default;
        }

        // Candidates exclude the target itself and are ordered managed first, enabled before
        // disabled, root domains first, then shorter context names; the first whose domain has a
        // global catalog connection serves reads for the unreachable partition.
        foreach (var reachablePartition in partitions.Where(a => a.ContextId is not null && !ReferenceEquals(partition, a))
                                                     .OrderByDescending(a => a.Managed)
                                                     .ThenBy(a => a.Disabled)
                                                     .ThenByDescending(a => a.IsRoot)
                                                     .ThenBy(a => a.ContextName.Length))
        {
            var reachableDomain = await TryGetByIdAsync(reachablePartition.ContextId);
            if (reachableDomain?.GcConnection is not null)
            {
                // Pairs the unreachable target partition with the domain whose global catalog can
                // be used to read it.
                return new ReadOnlyDomain(partition, reachableDomain);
            }
        }

        return default;
    }

    /// <inheritdoc/>
    public async Task<bool> IsDisabledAsync(string id)
    {
        // Only the disabled property is requested, and request errors throw rather than returning
        // null.
        return (await requestService.TryGetAsync(GraphPath.Build(GraphPath.Domains, id), new[] { nameof(managedPartition.disabled) }, default, ExecutionFlow.RaiseException, true)).IsDisabled();
    }

    private async Task<IEnumerable<Partition>> GetLivePartitionsAsync()
    {
        try
        {
            var forests = await GetForestsAsync();
            // All forests are fetched concurrently; TryGetForestInfoAsync turns failures into
            // null, which are dropped together with forests without partitions. A failure listing
            // forests is caught below and yields an empty sequence.
            return (await Task.WhenAll(forests.Select(a => TryGetForestInfoAsync(a.Id)))).Where(a => a is not null && a.Partitions is not null)
                                                                                        .SelectMany(a => a!.Partitions!)
                                                                                        .ToArray();
        }
        catch (Exception ex)
        {
            logger.Warn("Unable to get all live partitions", ex);
            return Enumerable.Empty<Partition>();
        }
    }

    /// <param name="forestName">Root domain or forest name.</param>
    private async Task<IEnumerable<AdDomain>> GetDomainsAsync(string? forestName = default)
    {
        var managedPartitions = await GetManagedPartitionsAsync(forestName);
        var result = new List<AdDomain>();
        foreach (var mgmtPartition in managedPartitions)
        {
            try
            {
                // Partitions are connected one after another; a failure is handled per partition
                // and does not stop the loop.
                result.Add(await GetByIdAsync(mgmtPartition.GetId()));
            }
            catch (Exception ex)
            {
                var contextName = mgmtPartition.Get<string>(nameof(managedPartition.distinguishedName), default);
                logger.Warn($"Failed to load partition: '{contextName}'.", ex);
                // A failing partition still appears as an AdDomain carrying its id, distinguished
                // name and exception, so the result has one entry per managed partition.
                result.Add(new AdDomain(mgmtPartition.GetId(), contextName, ex));
            }
        }
        return result;
    }

    /// <param name="forestName">Root domain or forest name.</param>
    private async Task<IEnumerable<managedPartition>> GetManagedPartitionsAsync(string? forestName = default)
    {
        // Results are ordered by the disabled property, and FindForestAsync keeps this order among
        // domains that are not yet cached.
        var queries = new List<QueryOption>() { new OrderOption(nameof(managedPartition.disabled)) };
        if (!string.IsNullOrEmpty(forestName))
        {
            // The forest name filter doubles single quotes in the same way as
            // TryGetByPropertyAsync.
            queries.Add(new FilterOption($"forestName eq '{forestName.Replace("'", "''")}'"));
        }

        // Only these properties are requested for each managed partition.
        var props = new[] { nameof(managedPartition.id), nameof(managedPartition.name), nameof(managedPartition.distinguishedName), nameof(managedPartition.forestName), nameof(managedPartition.forestId), nameof(managedPartition.domainSid) };

        return await requestService.SearchAllAsync<managedPartition>(GraphPath.Domains, props, queries, ExecutionFlow.RaiseException);
    }

    /// <summary>
    /// Creates <see cref="AdDomain"/>.
    /// </summary>
    /// <param name="domainId">Target domain ID.</param>
    /// <exception cref="NotFoundException">Target domain is not found.</exception>
    private async Task<AdDomain> CreatePartitionByIdAsync(string domainId)
    {
        try
        {
            // First tries a direct connection by id.
            var connectDomain = await connectionService.ConnectDomainAsync(domainId);

            return new AdDomain(connectDomain);
        }
        catch (NotFoundException ex)
        {
            // Only NotFoundException leads to the fallback, which reaches the domain through a
            // managed domain of the same forest.
            logger.Warn($"Failed to load partition '{domainId}'. Error: {ex.Message}");

            // Reading live partitions may build forest details and connect other managed
            // partitions through FindForestAsync.
            var liveDomains = await GetLivePartitionsAsync();

            var found = liveDomains.FirstOrDefault(a => a.ContextId.IsIdEqual(domainId));
            // The original NotFoundException is rethrown when no live forest knows the domain, or
            // when the domain is itself managed.
            if (found is null || found.Managed)
            {
                throw;
            }

            // Chooses a managed partition of the same forest that has an id, preferring the root
            // domain, then the shortest distinguished name, so DC=corp,DC=com beats
            // DC=child,DC=corp,DC=com.
            var partition = liveDomains.Where(a => a.Managed && a.ContextId is not null && a.ForestName.Equals(found.ForestName, StringComparison.OrdinalIgnoreCase))
                                       .OrderByDescending(a => a.IsRoot)
                                       .ThenBy(x => x.ContextName.Length)
                                       .FirstOrDefault();

            if (partition is null)
            {
                throw;
            }

            // Uses dnsRoot when present, otherwise a DNS name derived from the distinguished name.
            var dnsName = found.DnsRoot ?? AdUtils.GetDomainDnsNameFromDn(found.ContextName);
            return new AdDomain(await connectionService.ConnectExternalDomainAsync(dnsName, found.ContextName, partition.ContextId!));
        }
        catch (Exception ex)
        {
            // Other failures are logged and rethrown; exceptions rethrown from the
            // NotFoundException handler do not reach this clause, because sibling catch clauses
            // cover only the try block.
            logger.Warn($"Failed to load partition '{domainId}'", ex);
            throw;
        }
    }

    private async Task<Partition[]> FindPartitionsAsync(AdDomain connectDomain, IEnumerable<managedPartition>? managedPartitions = default)
    {
        // Lists the entries one level below CN=Partitions in the configuration naming context,
        // each describing one naming context; this needs the connection's RootDse to be loaded.
        var request = new SearchRequest($"CN=Partitions,{connectDomain.Connection.RootDse!.ConfigurationNamingContext}",
                                        "(objectClass=*)",
                                        SearchScope.OneLevel,
                                        new[]{ "nCName",
                                               "dnsRoot",
                                               "nETBIOSName",
                                               "name",
                                               "systemFlags"
                                        });

        var response = await connectDomain.Connection.ExecuteAsync<SearchResponse>(request);

        var parts = new List<Partition>();
        foreach (SearchResultEntry entry in response.Entries)
        {
            var part = new Partition()
            {
                ForestName = connectDomain.ForestName,
                ContextName = entry.Attributes.GetStringValue("nCName"),
                DnsRoot = entry.Attributes.GetStringValue("dnsRoot"),
                NetbiosName = entry.Attributes.GetStringValue("nETBIOSName"),
                Name = entry.Attributes.GetStringValue("name"),
            };

            // Matches a managed partition by distinguished name, ignoring case; null when no
            // managed partitions were passed.
            var mgmtPartition = managedPartitions?.FirstOrDefault(a => part.ContextName.Equals(a.Get<string>(nameof(managedPartition.distinguishedName), string.Empty)!, StringComparison.OrdinalIgnoreCase));

            // Naming contexts are read one at a time, and each may open an extra connection to
            // follow a referral.
            var contextInfo = await GetNamingContextAsync(part.ContextName, connectDomain);
            if (contextInfo is null)
            {
                logger.Info($"Cannot access partition {part.ContextName}.");
            }
            else
            {
                logger.Info($"Found partition {part.ContextName}. Details: {contextInfo}");
            }

            // Values read live from the directory win; the stored managed partition's id and SID
            // fill in when the context is unreachable.
            part.ContextId = contextInfo?.Id ?? mgmtPartition?.id;
            part.ContextSid = contextInfo?.Sid ?? mgmtPartition?.domainSid;
            part.ContextClassName = contextInfo?.ClassName;
            // Managed when the distinguished name matched, or when the live object GUID equals a
            // managed partition's id even though the names differ.
            part.Managed = mgmtPartition is not null || (contextInfo is not null && managedPartitions?.Any(a => contextInfo.Id is not null && contextInfo.Id.IsIdEqual(a.GetId())) == true);
            part.Disabled = mgmtPartition?.disabled ?? false;

            var sysFlags = (ContextSystemFlags)entry.Attributes.GetIntValue("systemFlags")!.Value;
            // A DOMAIN flag marks a domain; a global-catalog-replicated context is configuration
            // or schema when its name equals the RootDSE one, else an application partition; a
            // non-replicated context is also an application partition.
            if (sysFlags.HasFlag(ContextSystemFlags.DOMAIN))
            {
                part.Type = PartitionType.Domain;
            }
            else if (!sysFlags.HasFlag(ContextSystemFlags.NOT_GC_REPLICATED))
            {
                if (part.ContextName.Equals(connectDomain.Connection.RootDse.ConfigurationNamingContext, StringComparison.OrdinalIgnoreCase))
                {
                    part.Type = PartitionType.Configuration;
                }
                else if (part.ContextName.Equals(connectDomain.Connection.RootDse.SchemaNamingContext, StringComparison.OrdinalIgnoreCase))
                {
                    part.Type = PartitionType.Schema;
                }
                else
                {
                    part.Type = PartitionType.Application;
                }
            }
            else
            {
                part.Type = PartitionType.Application;
            }

            // Root when a domain's distinguished name equals the one derived from the forest name,
            // e.g. forest corp.com gives DC=corp,DC=com.
            part.IsRoot = part.Type == PartitionType.Domain && part.ContextName is not null && AdUtils.GetDomainDnFromDnsName(part.ForestName).Equals(part.ContextName, StringComparison.OrdinalIgnoreCase);

            parts.Add(part);
        }

        return parts.ToArray();
    }

    /// <summary>
    /// Find forest.
    /// </summary>
    /// <param name="forestId">Forest domain name.</param>
    private async Task<ForestInfo> FindForestAsync(string forestId)
    {
        // The forest id is used as the forestName filter on managed partitions.
        var mgmtPartitions = await GetManagedPartitionsAsync(forestId);

        // Pairs each managed partition with its cached AdDomain; ordering by "is null" puts cached
        // domains (false) first, and the stable sort keeps query order within each group.
        var domains = mgmtPartitions.Select(a => (a.GetId(), cacheService.Get<AdDomain>($"{DomainKeyPrefix}{a.GetId()}")))
                                    .OrderBy(a => a.Item2 is null)
                                    .ToArray();

        foreach (var domain in domains)
        {
            try
            {
                ForestInfo forest;
                if (domain.Item2 is not null)
                {
                    return await CreateForestAsync(domain.Item2, mgmtPartitions);
                }

                // Connects directly instead of through GetByIdAsync, so this domain is neither
                // cached under the domain key nor recorded as a failure.
                var connectDomain = await CreatePartitionByIdAsync(domain.Item1);
                forest = await CreateForestAsync(connectDomain!, mgmtPartitions);

                return forest;
            }
            catch (Exception ex)
            {
                // A failing partition is logged and the next one is tried.
                logger.Warn($"Failed to collect forest info '{forestId}' via parition '{domain.Item1}'", ex);
                continue;
            }
        }

        // Reached when every partition failed or the forest has no managed partitions.
        throw new NotFoundException(Errors.AD_CannotBuildForestInfo, forestId);
    }

    private async Task<ForestInfo> CreateForestAsync(AdDomain connectedPartition, IEnumerable<managedPartition>? managedPartitions)
    {
        using var timer = TimeWatcher.Create().Start();

        logger.Info("Retrieving forerst info. Name: " + connectedPartition?.ForestName);

        var forest = new ForestInfo() { Name = connectedPartition!.ForestName, Partitions = await FindPartitionsAsync(connectedPartition, managedPartitions) };

        // Collect forest trees.
        var tress = new HashSet<string>();
        // Shortest names first, so a tree root is seen before its descendants; a name becomes a
        // new tree only when no collected name is its suffix. From DC=corp,DC=com,
        // DC=child,DC=corp,DC=com and DC=other,DC=net, the trees are DC=corp,DC=com and
        // DC=other,DC=net.
        foreach (var prt in forest.Partitions.OrderBy(item => item.ContextName.Length))
        {
            if (prt.ContextName is not null && !tress.Any(item => prt.ContextName.EndsWith(item)))
            {
                tress.Add(prt.ContextName);
            }
        }

        forest.Trees = tress.ToArray();

        // A base search on the Partitions container reads its enabled optional features.
        var request = new SearchRequest($"CN=Partitions,{connectedPartition.Connection.RootDse!.ConfigurationNamingContext}",
                                        "(objectClass=*)",
                                        SearchScope.Base,
                                        new[] { "msDS-EnabledFeature" });

        var response = await connectedPartition.Connection.ExecuteAsync<SearchResponse>(request);

        if (response.Entries.Count > 0)
        {
            var features = response.Entries[0].Attributes.GetStringValues("msDS-EnabledFeature");
            // The recycle bin counts as enabled when any enabled feature's distinguished name
            // starts with "CN=Recycle Bin Feature,"; with no entry the flag keeps its default.
            forest.RecycleBinEnabled = features?.Any(f => f.StartsWith($"CN=Recycle Bin Feature,", StringComparison.OrdinalIgnoreCase)) == true;
        }

        logger.Info($"Forerst info collected. Elapsed: {timer.Elapsed} Name: {connectedPartition?.ForestName}");

        return forest;
    }

    /// <summary>
    /// Root directory info.
    /// </summary>
    /// <param name="contextName">Context path to get naming context.</param>
    /// <param name="connectedDomain">Directory connection.</param>
    private async Task<NamingContextInfo?> GetNamingContextAsync(string contextName, AdDomain connectedDomain)
    {
        try
        {
            // A base search on the naming context root reads its GUID, classes and SID.
            var rootRequest = new SearchRequest(contextName, "(objectClass=*)", SearchScope.Base, new[] { "objectGuid", "objectClass", "objectSid" });
            var rootResponse = await connectedDomain.Connection.ExecuteAsync<SearchResponse>(rootRequest);

            // Try contact global catalog if main connection failed with refferal.
            if (rootResponse.Entries.Count == 0 && connectedDomain.GcConnection is not null && (rootResponse.Referral is null || rootResponse.Referral.Any() == false))
            {
                rootResponse = await connectedDomain.GcConnection.ExecuteAsync<SearchResponse>(rootRequest);
            }

            if (rootResponse.Entries.Count == 0)
            {
                // With still no entries, the first referral host is tried with the same
                // credentials; a failed connection leaves the empty response, and the method
                // returns null.
                var host = rootResponse.Referral?.FirstOrDefault()?.DnsSafeHost;
                if (host is not null)
                {
                    logger.Info($"Connecting to external partition {contextName} Host: {rootResponse.Referral?.FirstOrDefault()?.DnsSafeHost}");
                    var connection = await connectionService.TryConnectAsync(rootResponse.Referral!.FirstOrDefault()!.DnsSafeHost, connectedDomain.Connection.User, connectedDomain.Connection.Password);
                    if (connection is not null)
                    {
                        rootResponse = await connection.ExecuteAsync<SearchResponse>(rootRequest);
                    }
                }
            }

            if (rootResponse.Entries.Count > 0)
            {
                // Only the first entry is used to build the naming context details.
                return new NamingContextInfo(rootResponse.Entries[0]);
            }
        }
        catch (Exception ex)
        {
            // Any failure yields null, so FindPartitionsAsync falls back to stored managed
            // partition values.
            logger.Warn($"Failed to collect {contextName} info", ex);
        }

        return default;
    }

    /// <summary>
    /// Remove forest and domain items from cache.
    /// </summary>
    /// <param name="domainId">Target domain ID.</param>
    private bool RemoveCachedItems(string domainId)
    {
        // Removes the domain entry and its forest entry, the cached failure, every forest entry
        // named in the all-forests list, then the list itself; the return value is always false.
        var key = $"{DomainKeyPrefix}{domainId}";
        if (cacheService.TryGetValue<AdDomain>(key, out var domain))
        {
            cacheService.Remove(key);
            cacheService.Remove($"{ForestKeyPrefix}{domain!.ForestName}");
        }
        cacheService.Remove($"{DomainFailedKeyPrefix}{domainId}");
        var forests = cacheService.Get<IEnumerable<Forest>>(AllForestKeyPrefix);
        if (forests is not null)
        {
            forests.ForEach(a => cacheService.Remove($"{ForestKeyPrefix}{a.Name}"));
        }

        cacheService.Remove(AllForestKeyPrefix);

        return false;
    }

    /// <inheritdoc />
    public void OnUpdate(object sender, ManagedSystemUpdateArgs args)
    {
        try
        {
            // Update and delete clear the same entries; errors are logged and not passed on to the
            // event's raiser.
            RemoveCachedItems(args.SystemId);
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to delete AD domain mananger cache item: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public void OnDelete(object sender, ManagedSystemUpdateArgs args)
    {
        try
        {
            RemoveCachedItems(args.SystemId);
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to delete AD domain mananger cache item: {ex.Message}");
        }
    }
}
