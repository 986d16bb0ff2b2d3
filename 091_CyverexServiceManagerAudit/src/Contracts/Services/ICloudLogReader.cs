/*
 * Base contract for cloud log readers: an asynchronous availability check per tenant.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts.Services
{
    public interface ICloudLogReader
    {
        Task CheckAvailabilityAsync(GraphObject tenant);
    }
}
