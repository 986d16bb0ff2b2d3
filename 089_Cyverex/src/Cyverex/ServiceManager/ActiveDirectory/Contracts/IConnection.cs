/*
 * Describes an open LDAP connection: its host, credentials, forest, domain, port and root DSE. It
 * also runs System.DirectoryServices.Protocols requests asynchronously, and the generic
 * ExecuteAsync returns the response as R, which must derive from DirectoryResponse. SearchAllAsync
 * takes a page size that defaults to 2000.
 */
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    interface IConnection
    {
        string HostName { get; }

        string User { get; }

        string Password { get; }

        string ForestName { get; }

        string DomainName { get; }

        RootDse RootDse { get; }

        int Port { get; }

        Task<R> ExecuteAsync<R>(DirectoryRequest request) where R : DirectoryResponse;

        Task<DirectoryResponse> ExecuteAsync(DirectoryRequest request);

        Task<IEnumerable<SearchResultEntry>> SearchAllAsync(SearchRequest request, int pageSize = 2000);
    }
}
