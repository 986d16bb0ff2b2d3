/*
 * Serves OData endpoints in Edm terms. Every method takes ODataQueryOptions or an ODataPath and
 * returns an EdmEntityObject, a collection proxy, an untyped value, a MediaStream, a count or
 * nothing. Reads come in plain, navigation and singleton forms. Writes cover create, update with a
 * partial flag, delete and link changes. ODataPath here resolves through the
 * Microsoft.AspNet.OData.Routing import.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public interface IRequestProxy
    {
        Task<EdmEntityObject> GetAsync(ODataQueryOptions options);
        Task<object> GetPropertyAsync(ODataPath path, string property);
        Task<EdmEntityObject> GetNavigationAsync(ODataQueryOptions options);
        Task<EdmEntityObject> GetSingletonAsync(ODataQueryOptions odataOptions);
        Task<EdmEntityObjectCollectionProxy> QueryAsync(ODataQueryOptions options);
        Task<EdmEntityObjectCollectionProxy> QueryNavigationAsync(ODataQueryOptions options);
        Task<EdmEntityObject> CreateAsync(ODataPath path, EdmEntityObject entity);
        Task<EdmEntityObject> UpdateAsync(ODataPath path, EdmEntityObject entity, bool partialUpdate);
        Task DeleteAsync(ODataPath path);
        Task CreateLinkAsync(ODataPath leftPath, ODataPath rightPath);
        Task DeleteLinkAsync(ODataPath leftPath, ODataPath rightPath);
        /// <summary>
        /// options defaults to null, so an action can be run without query options.
        /// </summary>
        Task<object> ExecuteActionAsync(ODataPath path, ODataActionParameters parameters, ODataQueryOptions options = null);
        Task<MediaStream> GetStreamAsync(ODataQueryOptions odataOptions);
        Task<long> CountAsync(ODataQueryOptions options);
    }
}
