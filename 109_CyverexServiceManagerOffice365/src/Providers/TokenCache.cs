/*
 * Caches access tokens per credential through the shared cache service. Each credential gets one
 * entry, and within it one item per clientId/resource pair. On a miss or expiry, GetTokenAsync
 * runs the caller's acquire function and stores the result. When a token credential gets a new
 * token, TokenUpdated is raised so the caller can persist it. OnUpdate and OnDelete drop a
 * credential's whole entry when its managed system changes.
 */
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using EnsureThat;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Providers
{
    internal sealed class TokenCache : ITokenCache, IManagementSystemCache
    {
        private const string AccessTokensPrefix = "access_tokens";
        private readonly ILog logger;
        private readonly ICacheService cacheService;

        public TokenCache(ILog logger, ICacheService cacheService)
        {
            this.logger = logger;
            this.cacheService = cacheService;
        }

        public event EventHandler<TokenCacheEventArgs> TokenUpdated;

        public async Task<AuthToken> GetTokenAsync(string credentialId, string resource, string clientId, Func<Task<AuthTokenInfo>> acquireToken)
        {
            EnsureArg.IsNotNullOrEmpty(credentialId);
            var cacheKey = this.GetCacheKey(credentialId);
            var entry = this.cacheService.GetOrAdd(cacheKey, () => new CacheEntry
            {
                Id = credentialId,
                Items = new ConcurrentDictionary<string, CacheEntry.CacheEntryItem>(StringComparer.OrdinalIgnoreCase)
            }, true);

            var resourceKey = $"{clientId}_{resource}";
            entry.Items.TryGetValue(resourceKey, out var cached);
            if (cached == null || cached.ExpirationTime < DateTime.UtcNow)
            {
                this.logger.Info($"Acquiring token. Credential {credentialId} Resource: {resource} ClientId: {clientId}");
                var acquireTokenInfo = await acquireToken();
                cached = new CacheEntry.CacheEntryItem()
                {
                    Id = resourceKey,
                    Token = acquireTokenInfo.Token,
                    ExpirationTime = DateTime.UtcNow + TimeSpan.FromSeconds(double.Parse(acquireTokenInfo.Token.ExpiresIn) / 1.5)
                };
                var needUpdate = true;
                // Another caller may have stored a token since the lookup. If that token is still
                // valid it wins, needUpdate becomes false, and the token just acquired is
                // discarded.
                cached = entry.Items.AddOrUpdate(resourceKey, cached, (k, v) =>
                {
                    needUpdate = v.ExpirationTime < DateTime.UtcNow;
                    return needUpdate ? cached : v;
                });

                // handle token renawal
                if (needUpdate && acquireTokenInfo.IsTokenCredential)
                {
                    this.OnUpdateToken(credentialId, acquireTokenInfo.Token, DateTime.UtcNow);
                }
            }
            
            return cached.Token;
        }

        private void OnUpdateToken(string credentialId, AuthToken token, DateTime acquiredAt)
        {
            this.TokenUpdated?.Invoke(this, new TokenCacheEventArgs(token, credentialId, acquiredAt));
        }

        public void OnUpdate(object sender, ManagedSystemUpdateArgs args)
        {
            var cacheKey = this.GetCacheKey(args.CredentialId);
            // A null key comes from an empty credential id, and then nothing is removed.
            if (cacheKey != null)
            {
                this.cacheService.Remove(cacheKey);
            }
        }

        public void OnDelete(object sender, ManagedSystemUpdateArgs args)
        {
            // A deleted system's tokens are dropped exactly as for an update.
            this.OnUpdate(sender, args);
        }

        private string GetCacheKey(string credId)
        {
            if (string.IsNullOrEmpty(credId))
            {
                return null;
            }
            // A GUID is normalised to its default lowercase, hyphenated form, so braced or
            // uppercase spellings of one credential map to the same "access_tokens_{guid}" key.
            if (Guid.TryParse(credId, out var parsed))
            {
                credId = parsed.ToString();
            }
            return string.Join("_", AccessTokensPrefix, credId);
        }

        internal sealed class CacheEntry
        {
            internal string Id;
            internal ConcurrentDictionary<string, CacheEntryItem> Items;

            internal sealed class CacheEntryItem
            {
                internal string Id;
                internal AuthToken Token;
                internal DateTime ExpirationTime;
            }
        }
    }
}
