/*
 * Declares asynchronous operations for diagnostic logging: reading and replacing settings,
 * enabling at a level, disabling, collecting, clearing and sending logs.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;

namespace Cyverex.ServiceManager.Logging.Contracts
{
    public interface ILoggingService
    {
        Task<loggingSettings> GetSettingAsync();

        Task ReconfigureAsync(loggingSettings settings);

        Task EnableAsync(logLevel level, bool clear);

        /// <summary>
        /// With the defaults, callers can disable without sending anything.
        /// </summary>
        Task DisableAsync(bool send = false, string ticket = null, string comments = null);

        Task CollectAsync(string path = null, bool clear = true);

        Task ClearAsync();

        Task SendAsync(string[] addresses, string ticket = null, string comments = null);
    }
}
