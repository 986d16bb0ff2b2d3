/*
 * Declares asynchronous dictionary refreshes, whole or per managed system.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Queries
{
    public interface IDictionaryService
    {
        Task UpdateAsync();
        Task UpdateLocationsAsync(string managedSystemId);
    }
}
