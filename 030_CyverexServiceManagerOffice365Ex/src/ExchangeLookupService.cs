/*
 * Resolves an Exchange Online identity string to an exchangeRecipient and caches the result per
 * tenant and identity. LookupFirstAsync screens out self, empty and security-identifier inputs;
 * LookupAsync then reads the cache and, on a miss, calls GetRecipientAsync. That method tries an
 * optional search of stored state and then a chain of live searches and GETs, and the first
 * non-null result wins. A miss is cached for ten minutes instead of the full timeout. SetMailbox
 * writes a recipient built from a mailbox object into the same cache slot that LookupAsync reads.
 */
namespace Cyverex.ServiceManager.Office365.Exchange
{
    using Cyverex.ServiceManager.Backup.Contracts;
    using Cyverex.ServiceManager.Cache.Contracts;
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.Office365.Exchange.Contracts;
    using Cyverex.ServiceManager.Office365.Exchange.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Exchange;
    using log4net;
    using Microsoft.Extensions.Options;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// lookup for EXO recipients
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Office365.Exchange.Contracts.IExchangeLookupService" />
    public partial class ExchangeLookupService : IExchangeLookupService
    {
        /// <summary>
        /// First segment of every cache key made by GetKey, keeping these entries apart from other
        /// keys in the shared cache.
        /// </summary>
        private const string KeyPrefix = "exolkp";
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly ICacheService cacheService;
        private readonly ILastStateReader lastStateReader;
        /// <summary>
        /// Default lifetime of a successful lookup in the cache; a non-zero CacheTimeout in the
        /// settings replaces it.
        /// </summary>
        private readonly TimeSpan cacheTimeout = TimeSpan.FromHours(3);

        /// <summary>
        /// Initializes a new instance of the <see cref="ExchangeLookupService" /> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="cacheService">The cache service.</param>
        /// <param name="requestService">The request service.</param>
        /// <param name="settings">The settings.</param>
        public ExchangeLookupService(
            ILog logger,
            ICacheService cacheService,
            ILastStateReader lastStateReader,
            IRequestService requestService,
            IOptions<ExchangeOnlineSettings> settings)
        {
            this.logger = logger;
            this.cacheService = cacheService;
            this.requestService = requestService;
            this.lastStateReader = lastStateReader;

            // A zero CacheTimeout, or missing settings, keeps the three-hour default.
            if (settings.Value != null && settings.Value.CacheTimeout != TimeSpan.Zero)
            {
                this.cacheTimeout = settings.Value.CacheTimeout;
            }
        }

        /// <inheritdoc />
        public async Task<exchangeRecipient> LookupFirstAsync(string tenantId, string identity, bool searchStored, bool noCache)
        {
            // Self and empty identities return null without any lookup or caching.
            if (identity.IsSelfIdentity() || identity.IsEmpty())
            {
                return null;
            }

            // A security identifier becomes an unresolved recipient at once, with no search and no
            // cache entry.
            if (identity.IsSecurityIdentifier())
            {
                return IdentityHelper.CreateUnresolvedRecipient(identity);
            }

            // A failed or empty lookup still gives an unresolved recipient, so this method returns
            // null only for self or empty identities.
            return await LookupAsync(tenantId, identity, searchStored, noCache) ??
                IdentityHelper.CreateUnresolvedRecipient(identity);
        }

        /// <inheritdoc />
        public exchangeRecipient SetMailbox(
            string tenantId,
            string identity,
            GraphObject mailbox)
        {
            // When the mailbox cannot be turned into a recipient, nothing is cached and null is
            // returned.
            var record = mailbox.CreateRecipientFromMailbox(tenantId);

            if (record != null)
            {
                var key = GetKey(tenantId, identity);
                var cached = this.cacheService.Get<exchangeRecipient>(key);
                // A warning is logged when the cache already holds a recipient with a different id
                // for the same tenant and identity. The new record replaces it in every case.
                if (cached?.id != null && !cached.id.Is(record.id))
                {
                    this.logger.Warn($"EXO lookup: overriding mbx {cached} with {record}");
                }

                this.cacheService.SetAbsolute(GetKey(tenantId, identity), record, this.cacheTimeout);
            }

            return record;
        }

        private async Task<exchangeRecipient> LookupAsync(string tenantId, string identity, bool searchStored, bool noCache)
        {
            try
            {
                var key = GetKey(tenantId, identity);

                // noCache skips both the cache read and the cache write, so a fresh search runs
                // every time.
                if (noCache)
                {
                    return await this.GetRecipientAsync(tenantId, searchStored, identity);
                }

                // A null from the cache counts as a miss and starts a full search.
                var targetId = this.cacheService.Get<exchangeRecipient>(key);
                if (targetId == null)
                {
                    targetId = await this.GetRecipientAsync(tenantId, searchStored, identity);
                    var timeout = this.cacheTimeout;
                    if (targetId == null)
                    {
                        // A recipient that is not found is remembered for only ten minutes, so it
                        // is searched again soon.
                        timeout = TimeSpan.FromMinutes(10);
                        if (this.logger.IsWarnEnabled)
                        {
                            this.logger.Warn($"EXO lookup: unable to find " + identity);
                        }
                    }

                    // The result is stored even when it is null, using the lifetime chosen above.
                    this.cacheService.SetAbsolute(key, targetId, timeout);
                }

                return targetId;
            }
            catch (Exception e)
            {
                // Any exception is logged as a warning and turned into null, which
                // LookupFirstAsync then maps to an unresolved recipient.
                this.logger.Warn("EXO lookup: Failed to lookup recipient " + identity, e);
            }

            return null;
        }

        private async Task<exchangeRecipient> GetRecipientAsync(
            string tenantId, bool searchStored, string identity)
        {
            // Order of precedence: stored users and groups (only when searchStored is set),
            // mailboxes, users, a direct recipient GET, a recipient filter search, then an EXO
            // user GET. Reordering these steps changes which match wins when several sources know
            // the identity.
            exchangeRecipient recipient = null;

            if (searchStored)
            {
                recipient = await this.SearchStoredRecipientAsync(tenantId, identity);
                if (recipient != null)
                {
                    return recipient;
                }
            }

            recipient = await this.SearchMailboxAsync(tenantId, identity);
            if (recipient != null)
            {
                return recipient;
            }

            recipient = await this.SearchUserAsync(tenantId, identity);
            if (recipient != null)
            {
                return recipient;
            }

            recipient = await this.TryGetRecipientAsync(tenantId, identity);
            if (recipient != null)
            {
                return recipient;
            }

            recipient = await this.SearchRecipientAsync(tenantId, identity);
            if (recipient != null)
            {
                return recipient;
            }

            recipient = await this.TryGetExoUserAsync(tenantId, identity);
            if (recipient != null)
            {
                return recipient;
            }

            return null;
        }

        private async Task<exchangeRecipient> TryGetRecipientAsync(
            string tenantId, string identity)
        {
            try
            {
                // isEncoded goes with the base64-encoded identity that CreateGetRecipientPath puts
                // in the path; soft-deleted recipients are included in this GET.
                QueryOption[] opts = [
                    new QueryOption("isEncoded", "true"),
                    new QueryOption("IncludeSoftDeletedRecipients", "true"),
                ];

                var path = CreateGetRecipientPath(tenantId, identity);

                var record = await this.requestService
                    .TryGetAsync<GraphObject>(path, options: opts);

                if (record != null)
                {
                    return record.CreateLiveRecipient();
                }

                // try again with last part of identity
                var idParts = identity.Split(@"\");
                // For example, "CONTOSO\jdoe" fails as a whole and is retried as "jdoe". An
                // identity without a backslash splits into one part and is not retried.
                if (idParts.Length > 1)
                {
                    path = CreateGetRecipientPath(tenantId, idParts.Last());

                    record = await this.requestService
                        .TryGetAsync<GraphObject>(path, options: opts);

                    if (record != null)
                    {
                        return record.CreateLiveRecipient();
                    }
                }
            }
            catch
            {
            }

            // Any exception in either GET is swallowed, so the caller sees only null and moves on
            // to the next source.
            return null;
        }

        private async Task<exchangeRecipient> TryGetExoUserAsync(
            string tenantId, string identity)
        {
            try
            {
                // Unlike TryGetRecipientAsync, this GET does not ask for soft-deleted objects and
                // is not retried with the part after a backslash.
                QueryOption[] opts = [
                    new QueryOption("isEncoded", "true"),
                ];

                var path = CreateGetExoUserPath(tenantId, identity);

                var record = await this.requestService
                    .TryGetAsync<GraphObject>(path, options: opts);

                if (record != null)
                {
                    return record.CreateLiveRecipient();
                }
            }
            catch
            {
            }

            return null;
        }

        private async Task<exchangeRecipient> SearchRecipientAsync(
            string tenantId, string identity)
        {
            try
            {
                // Only the segment after the last backslash is matched, for example "CONTOSO\jdoe"
                // searches for "jdoe", and it is escaped before being placed in the quoted filter
                // literals.
                var idParts = identity.Split(@"\");
                var encodedId = idParts.Length > 1 ?
                    idParts.Last().EscapeValue() :
                    identity.EscapeValue();

                var filter = $"displayName eq '{encodedId}' or name eq '{encodedId}'";
                // The primarySmtpAddress clause is added only when the escaped value contains "@".
                if (encodedId.Contains("@"))
                {
                    filter = filter + $" or primarySmtpAddress eq '{encodedId}'";
                }

                QueryOption[] opts = [
                    new FilterOption(filter)
                ];

                var path = PathHelper.BuildRecipientsPath(tenantId);

                // All matches are collected, and SelectLiveRecipient keeps the first one and warns
                // when there is more than one.
                var found = await this.requestService.SearchAllAsync(path, options: opts);

                return this.SelectLiveRecipient(found, identity);
            }
            catch
            {
            }

            return null;
        }

        private async Task<exchangeRecipient> SearchStoredRecipientAsync(
            string tenantId, string identity)
        {
            try
            {
                // Users are tried before groups. Both read stored state through lastStateReader,
                // not the live service.
                var found = await this.TryStoredUserAsync(tenantId, identity);
                if (found == null)
                {
                    found = await this.TryStoredGroupAsync(tenantId, identity);
                }
                return found;
            }
            catch (Exception)
            {
            }

            return null;
        }

        private async Task<exchangeRecipient> TryStoredUserAsync(
            string tenantId, string identity)
        {
            try
            {
                string innerFilter = null;
                // A GUID identity is matched only against originalId and is not escaped.
                // innerFilter starts as null, and appending to null yields just the new text.
                if (Guid.TryParse(identity, out var _))
                {
                    innerFilter += $"originalId eq '{identity}'";
                }
                else
                {
                    var encodedId = identity.EscapeValue();
                    innerFilter = $"mailNickname eq '{encodedId}' or displayName eq '{encodedId}'";
                    // userPrincipalName and mail are compared only when the identity contains "@".
                    // Unlike the live searches, the whole identity is used, with no splitting on a
                    // backslash.
                    if (identity.Contains("@"))
                    {
                        innerFilter = innerFilter +
                            $" or userPrincipalName eq '{encodedId}' or mail eq '{encodedId}'";
                    }
                }

                // Example: for identity "jdoe" and tenant "t1" the filter becomes "(mailNickname
                // eq 'jdoe' or displayName eq 'jdoe') and managedSystemId eq 't1' and
                // deletedDateTime eq null", which limits matches to the tenant and excludes
                // deleted objects.
                var filter = $"({innerFilter}) and managedSystemId eq '{tenantId}' and deletedDateTime eq null";

                const string type = "microsoft.graph.user";
                var found = await this.lastStateReader
                    .FindFirstAsync(type, filter);

                if (found != null)
                {
                    return found.CreateStoredRecipient();
                }
            }
            catch
            {
            }

            return null;
        }

        private async Task<exchangeRecipient> TryStoredGroupAsync(
            string tenantId, string identity)
        {
            try
            {
                string innerFilter = null;
                if (Guid.TryParse(identity, out var _))
                {
                    // Same GUID handling as TryStoredUserAsync, but for groups.
                    innerFilter += $"originalId eq '{identity}'";
                }
                else
                {
                    var encodedId = identity.EscapeValue();
                    // Groups are matched by displayName only, and also by mail when the identity
                    // contains "@"; there is no mailNickname clause.
                    innerFilter = $"displayName eq '{encodedId}'";
                    if (identity.Contains("@"))
                    {
                        innerFilter = innerFilter + $" or mail eq '{encodedId}'";
                    }
                }

                var filter = $"({innerFilter}) and managedSystemId eq '{tenantId}' and deletedDateTime eq null";

                const string type = "microsoft.graph.group";

                var found = await this.lastStateReader
                    .FindFirstAsync(type, filter);

                if (found != null)
                {
                    return found.CreateStoredRecipient();
                }
            }
            catch
            {
            }

            return null;
        }


        private async Task<exchangeRecipient> SearchMailboxAsync(
            string tenantId, string identity)
        {
            try
            {
                var idParts = identity.Split(@"\");
                var encodedId = idParts.Length > 1 ?
                    idParts.Last().EscapeValue() :
                    identity.EscapeValue();

                var filter = $"displayName eq '{encodedId}' or name eq '{encodedId}'";
                if (encodedId.Contains("@"))
                {
                    filter = filter + $" or primarySmtpAddress eq '{encodedId}'";
                }

                QueryOption[] opts = [
                    new FilterOption(filter)
                ];

                // The mailbox filter is built the same way as in SearchRecipientAsync but queries
                // the mailboxes path.
                var found = await this.requestService.SearchAllAsync(PathHelper.BuildMailboxesPath(tenantId), options: opts);

                // The first match is taken without the warning about several matches, and it is
                // built with CreateRecipientFromMailbox, the same conversion SetMailbox uses, not
                // CreateLiveRecipient.
                return found?.FirstOrDefault()?.CreateRecipientFromMailbox(tenantId);
            }
            catch
            {
            }

            return null;
        }

        private async Task<exchangeRecipient> SearchUserAsync(
            string tenantId, string identity)
        {
            try
            {
                var idParts = identity.Split(@"\");
                var encodedId = idParts.Length > 1 ?
                    idParts.Last().EscapeValue() :
                    identity.EscapeValue();

                string filter = null;
                // The GUID test runs on the full identity, so "CONTOSO\<guid>" falls to the name
                // filter with the GUID as its escaped value.
                if (Guid.TryParse(identity, out var _))
                {
                    filter = $"id eq '{identity}'";
                }
                else
                {
                    filter = $"displayName eq '{encodedId}'";
                    // Here the "@" test runs on the raw identity, not on the escaped last segment
                    // as in the recipient and mailbox searches.
                    if (identity.Contains("@"))
                    {
                        filter = filter +
                            $" or userPrincipalName eq '{encodedId}' or mail eq '{encodedId}'";
                    }
                }

                QueryOption[] opts = [
                    new FilterOption(filter)
                ];

                var path = PathHelper.BuildUsersPath(tenantId);

                var found = await this.requestService.SearchAllAsync(path, options: opts);

                return this.SelectLiveRecipient(found, identity);
            }
            catch
            {
            }

            return null;
        }

        private exchangeRecipient SelectLiveRecipient(
            IEnumerable<GraphObject> found, string identity)
        {
            // A null or empty result gives null.
            if (found?.Any() != true)
            {
                return null;
            }

            // Counting walks the results again; the warning lists every matched object name,
            // separated by ";".
            if (this.logger.IsWarnEnabled && found.Count() > 1)
            {
                this.logger.Warn(
                    $"Found several recipients for identity {identity}: " +
                    string.Join(";", found.Select(f => f.GetObjectName())));
            }

            // When several objects match, the first one returned by the search wins.
            return found.FirstOrDefault().CreateLiveRecipient();
        }

        private static string GetKey(string tenantId, string identity)
        {
            // Example: tenant "t1" and identity "jdoe" give "exolkp_t1_jdoe". The identity is used
            // as given, so different spellings of the same recipient get separate entries.
            return string.Join("_", KeyPrefix, tenantId, identity);
        }

        internal static string CreateGetRecipientPath(string tenantId, string identity)
        {
            // The object identity can contain characters that are not valid in a URL,
            // so the value is base64 encoded.
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(identity));
            var path = PathHelper.BuildRecipientPath(tenantId, encoded);
            return path;
        }

        internal static string CreateGetExoUserPath(
            string tenantId, string identity)
        {
            // Uses the same base64 encoding as CreateGetRecipientPath; for example "ab" becomes
            // "YWI=". Standard base64 may contain '+', '/' and '='.
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(identity));
            var path = PathHelper.BuildExoUserPath(tenantId, encoded);
            return path;
        }
    }
}
