/*
 * Resolves Exchange recipient identities (UPNs, mailbox names, aliases, display names, addresses
 * or GUIDs) to small GraphObjects for one organization. Each public lookup turns the org Guid into
 * a system id, tries each distinct key in order and returns the first hit. A key is first
 * normalised by ParseIdentity: an outlook.com path prefix is split off, a trailing timestamp is
 * removed, and a GUID is detected; non-GUID names are escaped. The result then drives OData-style
 * filters against stored last state and, where allowed, live directory or Exchange lookups. Most
 * hits are reduced to type, name and original id and cached for 30 minutes per type, name and
 * system id; misses are never cached.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Exchange;
using log4net;
using System.Text.RegularExpressions;

namespace Cyverex.ServiceManager.Audit
{
    public class ExchangeIdentityLookup : IExchangeIdentityLookup
    {
        /// <summary>
        /// Passed to SetAbsolute for every stored entry, so a cached recipient is reused for up to
        /// 30 minutes after it was written.
        /// </summary>
        private readonly TimeSpan cacheTimeout = TimeSpan.FromMinutes(30);
        private readonly ICacheService cacheService;
        private readonly IExchangeLookupService exchangeLookupService;
        private readonly IAuditIdentityLookup azureIdentityLookup;
        private readonly IEntityAdapter entityAdapter;
        /// <summary>
        /// Prefix of every cache key, which has the form ExchRcpt_{type}_{name}_{systemId}, so the
        /// same name is cached separately per type and per organization.
        /// </summary>
        private const string rcptCacheKey = "ExchRcpt";

        public ExchangeIdentityLookup(
            ILog logger,
            ICacheService cacheService,
            IExchangeLookupService exchangeLookupService,
            IAuditIdentityLookup azureIdentityLookup,
            IEntityAdapter entityAdapter)
        {
            this.cacheService = cacheService;
            this.exchangeLookupService = exchangeLookupService;
            this.azureIdentityLookup = azureIdentityLookup;
            this.entityAdapter = entityAdapter;
        }

        #region IExchangeIdentityLookup Members

        /// <summary>
        /// Cached under the type "upn", separate from "user" entries, and reduced to type, name and
        /// original id like every other cached result.
        /// </summary>
        public Task<GraphObject> LookupUserByUpnAsync(string upn, string systemId)
        {
            return GetCachedItemAsync(upn, systemId, "upn", async () =>
            {
                return await azureIdentityLookup.ReadUserByUpnAsync(upn, systemId);
            });
        }

        /// <summary>
        /// All keys are checked in the cache first, as "user" and then as "group", before any
        /// remote call. A cached group for a later key therefore wins over an uncached user for an
        /// earlier key. On a full miss, a user lookup over all keys runs with deleted set to false,
        /// and the group lookup runs only if it finds nothing.
        /// </summary>
        public async Task<GraphObject> LookupRecipientAsync(Guid orgId, string orgName, params string[] keys)
        {
            // The "N" format gives 32 hex digits without hyphens; this string is both the lookup
            // system id and the last part of each cache key.
            var systemId = orgId.ToString("N");

            // Null and empty keys are skipped and duplicates are tried once, in their original
            // order.
            foreach (var key in keys.Where(item => !string.IsNullOrEmpty(item)).Distinct())
            {
                var item = GetCachedEntry(key, systemId, "user") ?? GetCachedEntry(key, systemId, "group");
                if (item != null) return item;
            }
            var result =  await LookupUserAsync(orgId, false, orgName, keys);

            result ??= await LookupGroupAsync(orgId, orgName, keys);
            return result;
        }

        public async Task<GraphObject> LookupMailboxAsync(Guid orgId, bool deleted, params string[] keys)
        {
            var systemId = orgId.ToString("N");

            // Only null keys are filtered here. An empty key reaches ParseIdentity, which returns
            // null, so nothing is found or cached for it.
            foreach (var key in keys.Where(item => item != null).Distinct())
            {
                var item = await GetCachedItemAsync(key, systemId, "mailbox", async () =>
                {
                    return await LookupMailboxAsync(key, systemId, deleted);
                });
                if (item != null) return item;
            }
            return null;
        }

        /// <summary>
        /// Goes straight to the live Exchange lookup with noCache set to true, so this class's
        /// cache is neither read nor written.
        /// </summary>
        public async Task<GraphObject> LookupLiveMailboxAsync(Guid orgId,
           params string[] keys)
        {
            var systemId = orgId.ToString("N");

            foreach (var key in keys.Where(item => item != null).Distinct())
            {
                // Argument order is system id first, then the key.
                var item = await LookupLiveRecipientAsync(systemId, key, true);
                if (item != null) return item;
            }
            return null;
        }

        public async Task<GraphObject> LookupGroupAsync(Guid orgId, string orgName, params string[] keys)
        {
            var systemId = orgId.ToString("N");

            foreach (var key in keys.Where(item => !string.IsNullOrEmpty(item)).Distinct())
            {
                var item = await GetCachedItemAsync(key, systemId, "group", async () =>
                {
                    return await LookupGroupAsync(key, orgName, systemId);
                });
                if (item != null) return item;
            }
            return null;
        }

        public async Task<GraphObject> LookupUserAsync(Guid orgId, bool deleted, string orgName, params string[] keys)
        {
            var systemId = orgId.ToString("N");

            foreach (var key in keys.Where(item => !string.IsNullOrEmpty(item)).Distinct())
            {
                var item = await GetCachedItemAsync(key, systemId, "user", async () =>
                {
                    return await LookupUserAsync(key, orgName, systemId, deleted);
                });
                if (item != null) return item;
            }
            return null;
        }

        #endregion IExchangeIdentityLookup Members

        #region Helpers

        /// <summary>
        /// Fallback order: a GUID identity is read directly by id. Otherwise the lookup tries the
        /// mail address, then mailNickname in stored state and (only when deleted is false) live.
        /// Last, a two-word name is tried as given name plus surname.
        /// </summary>
        private async Task<GraphObject> LookupUserAsync(string userName, string orgName, string systemId, bool deleted)
        {
            var identity = ParseIdentity(userName);
            if (identity == null)
            {
                return null;
            }
            if (identity.IdentityGuid != null)
            {
                return await azureIdentityLookup.ReadUserByIdAsync((Guid)identity.IdentityGuid, systemId);
            }
            // The @ test uses the raw input while the address uses the escaped name. A bare name
            // such as jdoe gets @ plus orgName appended to form an address.
            var result = await LookupUserByMailAsync(identity.OriginalName.Contains("@")
                        ? identity.Name : $"{identity.Name}@{orgName}", systemId);
            if (result == null)
            {
                var filter = $"mailNickname eq '{identity.Name}' or mailNickname eq '{identity.Name}'";

                result = await azureIdentityLookup.ReadLastStateAsync("microsoft.graph.user", filter, systemId);
                // Deleted-user lookups stop at stored state here, because live data holds only
                // current users.
                if (result == null && !deleted) result = await azureIdentityLookup.ReadLiveUserAsync(systemId, filter);
            }
            if (result == null)
            {
                // Only a name with exactly one space qualifies: "Ann Lee" gives givenName Ann and
                // surname Lee, while "Ann Marie Lee" splits into three parts and is skipped. In
                // this step the live fallback runs whatever the value of deleted.
                var names = identity.Name.Split(' ');
                if (names.Length == 2)
                {
                    var filter = $"givenName eq '{names[0]}' and surname eq '{names[1]}'";
                    result = await azureIdentityLookup.ReadLastStateAsync("microsoft.graph.user", filter, systemId);
                    result ??= await azureIdentityLookup.ReadLiveUserAsync(systemId, filter);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds one mailbox filter from the parsed identity. A GUID is matched against three id
        /// fields, a name containing @ against three address fields, and any other name against
        /// four name fields. An OU-qualified variant is added when the input was an outlook.com
        /// path.
        /// </summary>
        private async Task<GraphObject> LookupMailboxAsync(string mbxName, string systemId, bool deleted)
        {
            var identity = ParseIdentity(mbxName);
            if (identity?.Name == null)
            {
                return null;
            }
            string filter = null;
            GraphObject result;
            if (identity.IdentityGuid != null)
            {
                // exchangeGuid is compared as an unquoted GUID value, while originalId and
                // exchangeObjectId are compared as quoted strings.
                filter = $"(exchangeGuid eq {identity.IdentityGuid} or originalId eq '{identity.IdentityGuid}' or exchangeObjectId eq '{identity.IdentityGuid}')";
            } else if (identity.Name.Contains("@"))
            {
                filter = $"(windowsLiveId eq '{identity.Name}' " +
                    $"or primarySmtpAddress eq '{identity.Name}' or userPrincipalName eq '{identity.Name}')";
            }
            else if (filter == null)
            {
                filter = NameMatchFilter(identity.Name);
                if (!string.IsNullOrEmpty(identity.OrgUnit))
                {
                    var ouFilter = $"(organizationalUnit eq '{identity.OrgUnit}' and {NameMatchFilter(identity.Name)})";
                    filter += " or (" + ouFilter + ")";
                }
            }
            // An all-digit name is also tried as a netID, appended as an extra or-clause to
            // whichever filter was built above. A GUID name never parses as ulong, so it never
            // gets this clause.
            if (ulong.TryParse(identity.Name, out _))
            {
                filter += $" or netID eq '{identity.Name}'";
            }

            result = await azureIdentityLookup.ReadLastStateAsync("microsoft.exo.mailbox", filter, systemId);
            // Deleted mailboxes come only from stored state. Live mailboxes fall back to the
            // Exchange lookup with noCache false.
            result ??= deleted ? null : await LookupLiveRecipientAsync(systemId, identity.Name, false);
            return result;
        }

        /// <summary>
        /// Any exception from the Exchange lookup is swallowed and treated as not found. A hit
        /// whose id equals the queried name is also discarded. Accepted results are cloned before
        /// adaptation, so the adapter never works on the service's own instance.
        /// </summary>
        private async Task<GraphObject> LookupLiveRecipientAsync(string systemId, string name, bool noCache)
        {
            try
            {
                var cloudRecipient = await exchangeLookupService.LookupFirstAsync(systemId, name, searchStored: false, noCache: noCache);
                if (cloudRecipient != null && cloudRecipient.GetId() != name)
                {
                    return entityAdapter.AdaptEntity(cloudRecipient.Clone(), false);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Matches the UPN, the mail attribute, or a primary SMTP proxy entry ("SMTP:" prefix),
        /// checking stored state before live users.
        /// </summary>
        private async Task<GraphObject> LookupUserByMailAsync(string mailEscaped, string systemId)
        {
            if (string.IsNullOrEmpty(mailEscaped)) return null;
            var filter = $"(userPrincipalName eq '{mailEscaped}'" +
                $" or mail eq '{mailEscaped}'" +
                $" or proxyAddresses/any(x:x eq 'SMTP:{mailEscaped}'))";

            var result = await azureIdentityLookup.ReadLastStateAsync("microsoft.graph.user", filter, systemId);
            result ??= await azureIdentityLookup.ReadLiveUserAsync(systemId, filter);
            return result;
        }

        /// <summary>
        /// Same shape as the user lookup: a GUID is read by id, then the address is tried, then
        /// displayName or mailNickname. Here the @ test is made on the escaped name, not the
        /// original input.
        /// </summary>
        private async Task<GraphObject> LookupGroupAsync(string groupName, string orgName, string systemId)
        {
            var identity = ParseIdentity(groupName);
            if (identity == null)
            {
                return null;
            }
            if (identity.IdentityGuid != null)
            {
                return await azureIdentityLookup.ReadGroupByIdAsync((Guid)identity.IdentityGuid, systemId);
            }
            var result = await LookupGroupByMailAsync(identity.Name.Contains("@")
                                  ? identity.Name
                                  : $"{identity.Name}@{orgName}", systemId);
            if (result == null)
            {
                var filter = $"displayName eq '{identity.Name}' or mailNickname eq '{identity.Name}'";

                result = await azureIdentityLookup.ReadLastStateAsync("microsoft.graph.group", filter, systemId);
                result ??= await azureIdentityLookup.ReadLiveGroupAsync(systemId, filter);
            }
            return result;
        }

        private async Task<GraphObject> LookupGroupByMailAsync(string mail, string systemId)
        {
            if (string.IsNullOrEmpty(mail)) return null;
            var filter = $"(mail eq '{mail}'" +
                $" or proxyAddresses/any(x:x eq 'SMTP:{mail}'))";

            var result = await azureIdentityLookup.ReadLastStateAsync("microsoft.graph.group", filter, systemId);
            result ??= await azureIdentityLookup.ReadLiveGroupAsync(systemId, filter);
            return result;
        }

        /// <summary>
        /// Shared by every cached public lookup: it returns a cache hit directly, otherwise runs
        /// the supplied lookup, reduces the result and stores it. A null result is not stored, so a
        /// miss repeats the remote lookup on every call.
        /// </summary>
        private async Task<GraphObject> GetCachedItemAsync(string rcptName, string systemId, string type, Func<Task<GraphObject>> lookup)
        {
            var item = GetCachedEntry(rcptName, systemId, type);
            if (item != null) return item;
            item = await lookup();
            if (item != null)
            {
                // minimalize entity
                var mini = new GraphObject();
                // An object without a type yields a reduced entry without a type.
                var objectType = item.GetObjectType();
                if (objectType != null)
                {
                    // Mailboxes are reported as users. Exchange recipients are classed by
                    // recipientType, and any other type is kept as is.
                    switch (objectType)
                    {
                        case "microsoft.graph.user":
                        case "microsoft.exo.mailbox":
                            mini.SetObjectType("microsoft.graph.user");
                            break;
                        case "microsoft.graph.group":
                            mini.SetObjectType("microsoft.graph.group");
                            break;
                        case "microsoft.exo.recipient":
                            // For example, "MailUniversalDistributionGroup" contains "Group" and
                            // becomes a group; "UserMailbox" becomes a user.
                            if (item.Get("recipientType", string.Empty).Contains("Group"))
                                mini.SetObjectType("microsoft.graph.group");
                            else
                                mini.SetObjectType("microsoft.graph.user");
                            break;
                        default:
                            mini.SetObjectType(objectType);
                            break;
                    }
                }
                mini.SetObjectName(item.GetObjectName());
                mini.SetOriginalId(item.GetOriginalId());
                // From here on, callers see only object type, object name and original id, whether
                // the result was just looked up or came from the cache.
                item = mini;
            }

            // SetCachedEntry ignores null, so only found items are written.
            SetCachedEntry(rcptName, systemId, type, item);
            return item;
        }

        /// <summary>
        /// Matches the value against four name attributes. The value is inserted unquoted-escaped,
        /// so callers must pass an already escaped name such as ExoIdentity.Name.
        /// </summary>
        internal static string NameMatchFilter(string nameValue)
        {
            return $"(name eq '{nameValue}' or alias eq '{nameValue}' or displayName eq '{nameValue}' or samAccountName eq '{nameValue}')";
        }

        /// <summary>
        /// OriginalName keeps the raw input. Name is the normalised and, unless a GUID was found,
        /// escaped form. OrgUnit is set only for outlook.com paths, and IdentityGuid is set when
        /// the name is or ends with a GUID.
        /// </summary>
        internal class ExoIdentity
        {
            internal string OriginalName { get; set; }
            internal string Name { get; set; }
            internal string OrgUnit { get; set; }
            internal Guid? IdentityGuid { get; set; }
        }

        private ExoIdentity ParseIdentity(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            ExoIdentity result = new() { Name = name, OriginalName = name };
            var parts = result.Name.Split('/');
            // A path needs at least four segments and a first segment ending in outlook.com. For
            // example, "a.outlook.com/b/c/jdoe" gives Name jdoe and OrgUnit a.outlook.com/b/c.
            if (parts.Length > 3 && parts.First().EndsWith("outlook.com", StringComparison.OrdinalIgnoreCase))
            {
                result.Name = parts.Last();
                result.OrgUnit = string.Join("/", parts.SkipLast(1));
            }
            result.Name = ParseDatedName(result.Name);
            // A name that is exactly a GUID, or whose last 36 characters form a hyphenated GUID
            // after some prefix, is treated as a GUID identity.
            if (Guid.TryParse(result.Name, out var g))
                result.IdentityGuid = g;
            else if (result.Name?.Length > 36 && Guid.TryParse(result.Name[^36..], out g))
                result.IdentityGuid = g;

            // Only non-GUID names are escaped, because they are later embedded in filter strings;
            // GUID identities are used through IdentityGuid instead.
            if (result.IdentityGuid == null)
                result.Name = UriHelper.EscapeValue(result.Name);
            return result;
        }

        private string ParseDatedName(string rcptName)
        {
            // The lazy first group takes everything before a final "(", ")" or run of 14 digits.
            // The name is stripped only when those 14 digits parse as yyyyMMddHHmmss. So jdoe
            // followed by a valid 14-digit timestamp becomes jdoe, while names ending in a
            // bracket, or in 14 digits with an impossible month, stay unchanged.
            var match = Regex.Match(rcptName, @"(.*?)(\(|\)|\d{14})$");
            var groups = match.Groups;
            if (match.Success && groups.Count > 2 && DateTime.TryParseExact(groups.Values.Last().Value,
                    "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _))
            {
                return groups[1].Value;
            }
            return rcptName;
        }

        #region cache helpers

        /// <summary>
        /// Builds the same key format as SetCachedEntry; the two must stay in step or cached
        /// entries are never found.
        /// </summary>
        private GraphObject GetCachedEntry(string rcptName, string systemId, string type)
        {
            var key = $"{rcptCacheKey}_{type}_{rcptName}_{systemId}";
            return cacheService.Get<GraphObject>(key);
        }

        private void SetCachedEntry(string rcptName, string systemId, string type, GraphObject entity)
        {
            if (entity != null)
            {
                var key = $"{rcptCacheKey}_{type}_{rcptName}_{systemId}";
                cacheService.SetAbsolute(key, entity, cacheTimeout);
            }
        }
        #endregion cache helpers

        #endregion Helpers
    }
}
