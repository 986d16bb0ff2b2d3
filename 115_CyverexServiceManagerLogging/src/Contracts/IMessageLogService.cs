/*
 * Contract for the message log: exposes its settings, turns logging on or off, reapplies settings,
 * and reports or checks the active severity.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;

namespace Cyverex.ServiceManager.Logging.Contracts
{
    public interface IMessageLogService
    {
        messageLogSettings Settings { get; }

        Task EnableAsync();

        Task DisableAsync();

        Task ReconfigureAsync();
    
        Task<bool> IsLevelEnabledAsync(severity severity);

        Task<severity> GetLevelAsync();
    }
}
