using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Logging.Contracts
{
    /// <summary>
    /// Service to manage logging alerts.
    /// </summary>
    public interface ILoggingAlerts
    {
        /// <summary>
        /// Creates failed logging alert.
        /// </summary>
        Task CreateAsync();

        /// <summary>
        /// Suppresses all failed logging alerts.
        /// </summary>
        Task SuppressAsync();
    }
}
