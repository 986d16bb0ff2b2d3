/*
 * Contract for raising or suppressing maintenance and size-threshold alerts, and for raising a
 * migration alert.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IStorageAlerts
{
    Task CreateMaintenanceAlertAsync(string jobInstanceId);

    Task SuppressMaintenanceAlertAsync();

    Task CreateMigrationAlertAsync();

    Task CreateSizeThresholdAlertAsync();

    Task SuppressSizeThresholdAlertAsync();
}
