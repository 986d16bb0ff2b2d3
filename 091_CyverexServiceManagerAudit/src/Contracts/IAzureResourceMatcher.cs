/*
 * Declares a single asynchronous initial check run against one record.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IAzureResourceMatcher
    {
        Task InitialCheckAsync(GraphObject record);
    }
}
