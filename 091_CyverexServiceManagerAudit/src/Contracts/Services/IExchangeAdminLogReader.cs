/*
 * Adds to the cloud reader a cancellable fetch of Exchange admin logs into a consumer, with
 * degree, page size and client timeout settings.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts.Services
{
    public interface IExchangeAdminLogReader : ICloudLogReader
    {
        Task<int> GetLogsAsync(GraphObject tenant, IEventConsumer consumer, System.DateTime? fromTime, int degree, int pageSize, int clienTimeout, CancellationToken token);
    }
}
