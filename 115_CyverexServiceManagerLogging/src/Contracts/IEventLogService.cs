/*
 * Declares an event log contract whose service log and change log can be switched on and off
 * together or separately, plus severity checks and default settings.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Logging.Contracts
{
    public interface IEventLogService
    {
        /// <summary>
        /// Read synchronously, unlike the operations below, which mostly return tasks.
        /// </summary>
        Schema.Contracts.Models.Logging.eventLogSettings Settings { get; }

        Task EnableAsync();

        Task EnableServiceLogAsync();

        Task EnableChangeLogAsync();

        Task DisableAsync();

        Task DisableServiceLogAsync();

        Task DisableChangeLogAsync();

        Task ReconfigureAsync();

        Task<bool> IsLevelEnabledAsync(Schema.Contracts.severity severity);

        Schema.Contracts.Models.Logging.eventLogSettings GetDefaultSettings();
    }
}
