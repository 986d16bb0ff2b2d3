/*
 * Caches connection credentials in memory under a key built from the credential id, loading a
 * missing one from the credentials graph path through the request service. Update and delete
 * notifications for a managed system evict that credential's entry, so the next lookup reloads it.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.Configuration.Cache;

/// <summary>
/// Credential In-Memory Cache.
/// </summary>
internal sealed class CredentialCache : ICredentialCache, IManagementSystemCache
{
    /// <summary>
    /// Joined to the id with an underscore, so the id "abc" gives the key "cred_abc".
    /// </summary>
    private const string KeyPrefix = "cred";

    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly ICacheService cacheService;

    public CredentialCache(
        ILog logger,
        IRequestService requestService,
        ICacheService cacheService)
    {
        this.logger = logger;
        this.cacheService = cacheService;
        this.requestService = requestService;
    }

    public Task<connectionCredential> GetCredentialAsync(string credentialId)
    {
        // Whitespace-only ids are rejected here, so GetCacheKey cannot return null on this path.
        EnsureArg.IsFalse(string.IsNullOrWhiteSpace(credentialId), nameof(credentialId));

        var key = GetCacheKey(credentialId);

        return this.cacheService.GetOrAddAbsoluteAsync(
            key,
            () => LoadCredentialAsync(credentialId));
    }

    private async Task<connectionCredential> LoadCredentialAsync(string id)
    {
        var path = GraphPath.Build(GraphPath.Credentials, id);

        return (await this.requestService.GetAsync(path)).ToCredential();
    }

    /// <inheritdoc/>
    public void OnUpdate(
        object? sender,
        ManagedSystemUpdateArgs args)
    {
        try
        {
            var key = GetCacheKey(args.CredentialId);

            // A null or empty CredentialId yields no key, and then nothing is evicted.
            if (key is not null)
            {
                this.cacheService.Remove(key);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, so an eviction error never reaches the code raising the
            // notification.
            this.logger.Warn($"Failed to delete cred cache item: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public void OnDelete(object? sender, ManagedSystemUpdateArgs args)
    {
        // A deletion is handled exactly like an update: the cached entry is dropped.
        this.OnUpdate(sender, args);
    }

    private string? GetCacheKey(string? credId)
    {
        if (string.IsNullOrEmpty(credId))
        {
            return null;
        }

        // GUID ids are rewritten in lowercase hyphenated form, so
        // "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}" and "3f2504e0-4f89-11d3-9a0c-0305e82c3301"
        // share one key, while other ids are kept as given.
        if (Guid.TryParse(credId, out var guid))
        {
            credId = guid.ToString();
        }

        return string.Join("_", KeyPrefix, credId);
    }
}
