/*
 * Contract for running a BatchRequest through a given Graph client.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Requests;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IBatchExecutor
{
    Task ExecuteAsync(IGraphClient client, BatchRequest request);
}
