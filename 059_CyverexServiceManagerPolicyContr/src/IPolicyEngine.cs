/*
 * Declares an awaitable pre and post hook for each of nine request kinds (get, search, create,
 * modify, delete, execute, batch, count and entity stream), each taking the request object of that
 * kind.
 */
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Policy.Contracts
{
    public interface IPolicyEngine
    {
        Task PreGetAsync(GetObjectRequest request);

        Task PostGetAsync(GetObjectRequest request);

        Task PreSearchAsync(SearchRequest request);

        Task PostSearchAsync(SearchRequest request);

        Task PreCreateAsync(CreateRequest request);

        Task PostCreateAsync(CreateRequest request);

        Task PreModifyAsync(ModifyRequest request);

        Task PostModifyAsync(ModifyRequest request);

        Task PreDeleteAsync(DeleteRequest request);

        Task PostDeleteAsync(DeleteRequest request);

        Task PreExecuteAsync(ActionRequest request);

        Task PostExecuteAsync(ActionRequest request);

        Task PreBatchAsync(BatchRequest request);

        Task PostBatchAsync(BatchRequest request);

        Task PreCountAsync(CountRequest request);

        Task PostCountAsync(CountRequest request);

        /// <summary>
        /// The stream pair uses GetStream in its names, while Policy's reflection scan pairs these
        /// hook names with RequestType.Stream.
        /// </summary>
        Task PreGetStreamAsync(GetEntityStreamRequest request);

        Task PostGetStreamAsync(GetEntityStreamRequest request);
    }
}
