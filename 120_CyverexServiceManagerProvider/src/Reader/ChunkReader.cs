/*
 * Fetches objects by a list of ids by splitting the ids into chunks and running one filtered
 * search per chunk through the request service. The callback overload hands each chunk's results
 * to the receiver as soon as that search completes. The list-returning overload collects them all
 * by passing a receiver that appends to one list.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Provider.Reader
{
    public class ChunkReader : IChunkReader
    {
        /// <summary>
        /// Caps how many id comparisons go into one filter string.
        /// </summary>
        private const int entityPageSize = 300;

        private readonly ILog logger;
        private readonly IRequestService requestService;

        public ChunkReader(
            IRequestService requestService,
            ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
        }

        public async Task<IEnumerable<GraphObject>> ReadAsync(
                string[] basePath,
                IEnumerable<string> ids,
                string idProperty,
                string extraFilter,
                IEnumerable<string> requestedProps = null,
                ExecutionFlow flow = ExecutionFlow.SkipLockedVersion)
        {
            var result = new List<GraphObject>();

            await ReadAsync(
                basePath, 
                ids, 
                idProperty,
                (IEnumerable<GraphObject> items) => result.AddRange(items), 
                extraFilter,
                requestedProps,
                flow);

            return result;
        }

        /// <summary>
        /// Walks the ids with Skip and Take, so the sequence is enumerated again on each pass.
        /// Empty ids send no request and never call the receiver.
        /// </summary>
        public async Task ReadAsync(
            string[] basePath,
            IEnumerable<string> ids,
            string idProperty,
            System.Action<IEnumerable<GraphObject>> receiver,
            string extraFilter,
            IEnumerable<string> requestedProps = null,
            ExecutionFlow flow = ExecutionFlow.SkipLockedVersion)
        {
            var skip = 0;

            while (true)
            {
                var chunk = ids.Skip(skip).Take(entityPageSize).ToArray();
                if (!chunk.Any())
                {
                    break;
                }

                // Example: idProperty Id with ids a and o'b gives (Id eq 'a' or Id eq 'o''b').
                // Single quotes are doubled to escape them inside the quoted literal, and a null
                // id becomes an empty literal.
                var filter =
                    "(" +
                    string.Join(" or ", chunk.Select(item => idProperty + " eq '" + item?.Replace("'", "''") + "'")) +
                    ")";

                // The extra filter is wrapped in parentheses so that an or inside it cannot bind
                // with the id clause.
                if (!string.IsNullOrEmpty(extraFilter))
                {
                    filter +=
                        " and (" +
                        extraFilter +
                        ")";
                }

                var response = await requestService.SearchAllAsync(
                    basePath,
                    requestedProps,
                    new QueryOption[] { new FilterOption(filter) },
                    flow);

                receiver(response);

                // Advances by the actual chunk length, so the last short chunk leaves skip at the
                // total and the next pass stops.
                skip += chunk.Count();
            }
        }
    }
}
