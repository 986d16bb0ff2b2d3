/*
 * Takes the same request types as IGraphProvider, with one async method each, but has no
 * IsResponsible member for choosing whether to accept a request.
 */
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public interface IRequestDispatcher
    {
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
