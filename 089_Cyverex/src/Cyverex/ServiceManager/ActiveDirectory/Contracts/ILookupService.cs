/*
 * Looks up directory entries within one AdDomain by Guid or distinguished name, singly or in
 * batches. Batch results are dictionaries keyed by Guid or by string. The params attributes array
 * lets callers name the attributes to load, or pass none. LookupDnIdsAsync maps distinguished
 * names straight to Guids.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    interface ILookupService
    {
        Task<Dictionary<Guid, SearchResultEntry>> LookupGuidsAsync(IEnumerable<Guid> guids, AdDomain domain, params string[] attributes);

        Task<SearchResultEntry> LookupGuidAsync(Guid guid, AdDomain domain, params string[] attributes);

        Task<Dictionary<string, SearchResultEntry>> LookupDnsAsync(IEnumerable<string> dns, AdDomain domain, params string[] attributes);

        Task<SearchResultEntry> LookupDnAsync(string dn, AdDomain domain, params string[] attributes);

        Task<Dictionary<string, Guid>> LookupDnIdsAsync(IEnumerable<string> dns, AdDomain domain);
    }
}
