/*
 * Contract for building statistics counters: all of them, one by id, or the objects, license and
 * dashboard ones, each taking a system-mode flag. It also checks system counters and returns a
 * system's managed objects, or null.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
    public interface IStatisticsService
    {
        Task BuildCountersAsync(bool systemMode);

        Task<bool> TryBuildObjectsCounterAsync(bool systemMode);

        Task<bool> TryBuildLicenseCounterAsync(bool systemMode);

        Task<bool> TryBuildDashboardCountersAsync(bool systemMode);

        Task BuildCounterAsync(string id, bool systemMode);

        Task CheckSystemCountersAsync(IEnumerable<string> systems);

        Task<managedSystemObjects?> GetSystemObjectsAsync(string systemId);

        void Reset();
    }
}
