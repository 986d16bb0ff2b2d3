/*
 * IsResponsible checks whether this provider takes a request. The other methods return Tasks that
 * carry no value, so any result must travel on the request object.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Requests;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public interface ISingletonProvider
    {
        bool IsResponsible(Request request);
        Task GetAsync(GetObjectRequest request);
        Task ExecuteAsync(ActionRequest request);
        Task ModifyAsync(ModifyRequest request);
        Task GetStreamAsync(GetEntityStreamRequest request);
    }
}
