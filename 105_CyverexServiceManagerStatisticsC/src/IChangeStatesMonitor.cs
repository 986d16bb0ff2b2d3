/*
 * Declares one asynchronous update call for a monitor of change states.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Statistics.Contracts
{
    public interface IChangeStatesMonitor
    {
        Task UpdateAsync();
    }
}
