/*
 * Handles each kind of graph request through one async method per request type; IsResponsible is a
 * synchronous check of whether this provider should take a given request.
 */
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public interface IGraphProvider
    {
        bool IsResponsible(Request request);
        Task GetAsync(GetObjectRequest request);

        Task SearchAsync(SearchRequest request);

        Task CreateAsync(CreateRequest request);

        Task ModifyAsync(ModifyRequest request);

        Task DeleteAsync(DeleteRequest request);

        Task ExecuteAsync(ActionRequest request);

        Task BatchAsync(BatchRequest request);

        Task CountAsync(CountRequest request);

        Task GetStreamAsync(GetEntityStreamRequest request);
    }
}
