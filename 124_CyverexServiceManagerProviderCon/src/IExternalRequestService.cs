/*
 * Issues requests against graph objects addressed by a path, given either as a sequence of
 * segments or as one string. Reads return a GraphObject. Searches return the raw response, the
 * first hit, all results, one page, or just a count. Writes cover create, batch create, update,
 * link, unlink and delete. Actions take named parameters plus optional custom options of the same
 * dictionary shape the RequestExtension helpers build.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.Extensions.Primitives;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public interface IExternalRequestService
    {
        Task<GraphObject> GetAsync(IEnumerable<string> path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null);

        Task<GraphObject> GetAsync(string path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null);

        /// <summary>
        /// Differs from GetAsync by a suppressAnyError flag, which defaults to true.
        /// </summary>
        Task<GraphObject> TryGetAsync(IEnumerable<string> path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null, bool suppressAnyError = true);

        Task<SearchResponse> SearchAsync(IEnumerable<string> path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null);

        Task<GraphObject> SearchFirstAsync(IEnumerable<string> path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null);

        Task<GraphObject> SearchFirstAsync(string path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null);

        Task<List<GraphObject>> SearchAllAsync(IEnumerable<string> path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null);

        Task<List<GraphObject>> SearchPageAsync(IEnumerable<string> path, IEnumerable<string> attributes = null,
            IEnumerable<QueryOption> options = null);

        Task<long> CountAsync(IEnumerable<string> path, IEnumerable<QueryOption> options = null);

        Task<GraphObject> CreateAsync(IEnumerable<string> path, GraphObject values);

        Task<GraphObject> CreateAsync(string path, GraphObject values);

        /// <summary>
        /// Takes one string path and many values, and returns a single BatchResponse for all of
        /// them.
        /// </summary>
        Task<BatchResponse> BatchCreateAsync(string path, IEnumerable<GraphObject> values);

        /// <summary>
        /// patch defaults to false, so a plain call does not request a patch.
        /// </summary>
        Task<GraphObject> UpdateAsync(IEnumerable<string> path, GraphObject values, bool patch = false);

        Task LinkAsync(IEnumerable<string> leftPath, IEnumerable<string> rightPath);

        Task UnlinkAsync(IEnumerable<string> leftPath, IEnumerable<string> rightPath);

        Task DeleteAsync(IEnumerable<string> path);

        /// <summary>
        /// customOptions has the same dictionary type that CreateTimeoutOption and the Add helpers
        /// produce.
        /// </summary>
        Task<object> ExecuteActionAsync(IEnumerable<string> path, IDictionary<string, object> parameters,
            IDictionary<string, StringValues> customOptions = null);

    }
}
