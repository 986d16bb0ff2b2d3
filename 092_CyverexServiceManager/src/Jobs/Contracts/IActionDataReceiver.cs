/*
 * Receives data from a producing job action and supplies query parameters for a request path,
 * given default parameters.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IActionDataReceiver
    {
        Task<bool> PutDataAsync(IJobActionContext producer, JobActionData data);

        Task<QueryParameters> GetQueryParamsAsync(IJobActionContext producer, IRequestPath path, QueryParameters defaultParams);
    }
}
