/*
 * Looks up Active Directory objects by GUID or distinguished name through LDAP searches that also
 * return deleted objects. Single lookups go through FindOneAsync, which retries on the domain's
 * global catalog connection when the domain connection reports not found and a global catalog
 * connection exists. Bulk lookups build OR filters, run them through LookupAsync and FindAllAsync,
 * and return dictionaries keyed by the requested values, with null for misses. The DN-based bulk
 * lookups retry only their misses on the global catalog; LookupGuidsAsync uses the domain
 * connection alone.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.LdapFilter;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Lookup
{
    internal sealed class LookupService : ILookupService
    {
        private readonly ILog logger;
        /// <summary>
        /// Base attribute set that GetAttributes merges into every request, except in
        /// LookupDnIdsAsync, which builds its own list.
        /// </summary>
        private static readonly string[] LookupAttributes = new[] { "distinguishedName", "objectClass", "objectGuid", "objectSid", "sAMAccountName", "isDeleted" };

        public LookupService(ILog logger)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));

            this.logger = logger;
        }

        public async Task<SearchResultEntry> LookupGuidAsync(Guid guid, AdDomain domain, params string[] attributes)
        {
            try
            {
                // Searches the whole subtree under the domain root. Any failure, including a
                // not-found that the global catalog could not resolve, is rethrown through
                // ExceptionExtension.Translate.
                return await FindOneAsync(domain.DistinguishedName, LdapFilterUtils.GetObjectGuidFilter(guid), SearchScope.Subtree, GetAttributes(attributes), domain);
            }
            catch (Exception ex)
            {
                throw ExceptionExtension.Translate(ex);
            }
        }

        public async Task<SearchResultEntry?> LookupDnAsync(string dn, AdDomain domain, params string[] attributes)
        {
            try
            {
                // Base scope searches only the object at dn itself. Errors are logged and turned
                // into null, so callers cannot tell a failed search from a missing object.
                return await FindOneAsync(dn, LdapFilterUtils.GetObjectDnFilter(dn), SearchScope.Base, GetAttributes(attributes), domain);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("LookupDn failed: {0}", ex);
            }

            return null;
        }

        public async Task<Dictionary<string, SearchResultEntry>> LookupDnsAsync(IEnumerable<string> dns, AdDomain domain, params string[] attributes)
        {
            var entries = await LookupAsync(domain.DistinguishedName, dns, domain.Connection, attributes);

            // Deferred query over entries. Any() and LookupAsync enumerate it before the loop
            // below writes into entries.
            var notFound = entries.Where(a => a.Value == null).Select(a => a.Key);
            if (domain.GcConnection != null && notFound.Any())
            {
                // The global catalog is searched from an empty base DN, and only for the DNs still
                // missing.
                var gcEntries = await LookupAsync(string.Empty, notFound, domain.GcConnection, attributes);
                foreach (var gcEntry in gcEntries.Where(a => a.Value != null))
                {
                    // Only global catalog hits overwrite an entry, so DNs found in neither place
                    // keep their null value. Because entries uses a case-insensitive comparer, a
                    // hit whose DN differs only in case replaces the requested key's value.
                    entries[gcEntry.Key] = gcEntry.Value;
                }
            }

            return entries;
        }

        public async Task<Dictionary<string, Guid>> LookupDnIdsAsync(IEnumerable<string> dns, AdDomain domain)
        {
            var attrs = new[] { "objectGuid", "distinguishedName" };
            // Requests just these two attributes and bypasses GetAttributes, since only the GUID
            // is read from each hit.
            var entries = await LookupAsync(domain.DistinguishedName, dns, domain.Connection, attrs);
            var notFound = entries.Where(a => a.Value == null).Select(a => a.Key);
            if (domain.GcConnection != null && notFound.Any())
            {
                var gcEntries = await LookupAsync(string.Empty, notFound, domain.GcConnection, attrs);
                foreach (var gcEntry in gcEntries.Where(a => a.Value != null))
                {
                    entries[gcEntry.Key] = gcEntry.Value;
                }
            }

            // DNs found nowhere still have a null entry here, so they are left out of the result.
            return entries.Where(a => a.Value != null).ToDictionary(a => a.Key, a => a.Value.Attributes.GetGuidValue("objectGuid"));
        }

        /// <summary>
        /// Sends every GUID in a single unbatched OR filter, so three GUIDs produce "(|g1g2g3)"
        /// with one sub-filter each. Duplicate GUIDs collapse into one key.
        /// </summary>
        public async Task<Dictionary<Guid, SearchResultEntry>> LookupGuidsAsync(IEnumerable<Guid> guids, AdDomain domain, params string[] attributes)
        {
            var result = new Dictionary<Guid, SearchResultEntry>();
            if (!guids.Any())
            {
                return result;
            }

            var filterParts = new List<string>();
            foreach (var guid in guids)
            {
                // Pre-seeding with null makes every requested GUID appear in the result, even when
                // the search fails.
                result[guid] = null;
                filterParts.Add(LdapFilterUtils.GetObjectGuidFilter(guid));
            }

            List<SearchResultEntry>? foundObjects = null;
            try
            {
                var filter = "(|" + string.Join("", filterParts) + ")";
                foundObjects = await FindAllAsync(domain.DistinguishedName, filter, SearchScope.Subtree, GetAttributes(attributes), domain.Connection);
            }
            catch (Exception e)
            {
                logger.WarnFormat("LookupMultipleDns failed: {0}", e);
            }

            if (foundObjects != null)
            {
                foreach (var obj in foundObjects)
                {
                    // Hits are matched back to requests by the objectGuid read from the entry. An
                    // entry without that attribute is logged and not stored.
                    var objectGuid = obj.Attributes["objectGuid"]?.GetGuidValue();
                    if (objectGuid.HasValue)
                    {
                        result[objectGuid.Value] = obj;
                    }
                    else
                    {
                        logger.WarnFormat("LookupMultipleGuids Empty objectGuid!");
                    }
                }
            }
            return result;
        }

        private async Task<Dictionary<string, SearchResultEntry>> LookupAsync(string root, IEnumerable<string> dns, Contracts.IConnection connection, params string[] attributes)
        {
            // The case-insensitive comparer lets a DN returned by the server line up with the
            // caller's spelling when the two differ only in case.
            var result = new Dictionary<string, SearchResultEntry>(StringComparer.OrdinalIgnoreCase);

            var filterParts = new List<string>();
            foreach (var dn in dns)
            {
                result[dn] = null;
                filterParts.Add(LdapFilterUtils.GetObjectDnFilter(dn));
            }

            // Searches in batches of 500 sub-filters. For example, 1200 DNs give skip values 0,
            // 500 and 1000, so the batches hold 500, 500 and 200. A failing batch is logged, its
            // DNs stay null, and later batches still run.
            for (int skip = 0; skip < filterParts.Count(); skip += 500)
            {
                var dnBatch = filterParts.Skip(skip).Take(500);
                try
                {
                    var filter = "(|" + string.Join("", dnBatch) + ")";
                    var foundObjects = await FindAllAsync(root, filter, SearchScope.Subtree, attributes, connection);
                    foreach (var obj in foundObjects)
                    {
                        // Keyed by the DistinguishedName the server returned, not by the requested
                        // string.
                        result[obj.DistinguishedName] = obj;
                    }
                }
                catch (Exception e)
                {
                    logger.Warn($"AD LookupAsync failed:", e);
                }
            }
            return result;
        }

        private async Task<SearchResultEntry?> FindOneAsync(string baseDn, string filter, SearchScope scope, IEnumerable<string> attrs, AdDomain domain)
        {
            var request = new SearchRequest(baseDn, filter, scope, attrs.ToArray());
            // ShowDeletedControl makes tombstoned objects visible, which is why isDeleted is among
            // the default attributes.
            request.Controls.Add(new ShowDeletedControl());
            try
            {
                var response = await domain.Connection.ExecuteAsync<SearchResponse>(request);
                // Only the first entry is used; any further matches are ignored.
                return response.Entries.Cast<SearchResultEntry>().FirstOrDefault();
            }
            catch (NotFoundException)
            {
                if (domain.GcConnection == null)
                {
                    throw;
                }
            }

            // Reuses the same request, with the same base DN, filter and control, on the global
            // catalog connection.
            var gcResponse = await domain.GcConnection.ExecuteAsync<SearchResponse>(request);
            return gcResponse.Entries.Cast<SearchResultEntry>().FirstOrDefault();
        }

        private async Task<List<SearchResultEntry>> FindAllAsync(string baseDn, string filter, SearchScope scope, IEnumerable<string> attrs, Contracts.IConnection connection)
        {
            var request = new SearchRequest(baseDn, filter, scope, attrs.ToArray());
            request.Controls.Add(new ShowDeletedControl());
            var response = await connection.ExecuteAsync<SearchResponse>(request);
            var result = new List<SearchResultEntry>();
            foreach (SearchResultEntry s in response.Entries)
            {
                result.Add(s);
            }
            return result;
        }

        private static IEnumerable<string> GetAttributes(string[] attrs)
        {
            // A case-insensitive set keeps a caller attribute that differs from a default only in
            // case from being requested twice.
            var hs = new HashSet<string>(LookupAttributes, StringComparer.OrdinalIgnoreCase);
            if (attrs != null)
            {
                for (int i = 0; i < attrs.Length; i++)
                {
                    // The membership test uses the name as given, but the unescaped form is what
                    // gets added. A null attrs array yields just the defaults.
                    if (!hs.Contains(attrs[i]))
                    {
                        hs.Add(attrs[i].UnEscapeLdapName());
                    }
                }
            }
            return hs;
        }
    }
}
