namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IStorageMaintenanceService
{
    /// <summary>
    /// Starts storage maintenance.
    /// </summary>
    /// <param name="storage">The storage name. If null, then main storage is used.</param>
    /// <returns>The task.</returns>
    Task StartMaintenanceAsync(string storage);

    /// <summary>
    /// Restarts storage in maintenance mode.
    /// </summary>
    /// <param name="restartDelaySeconds">The duration in secs before restart.</param>
    /// <param name="durationMinutes">The duration in minutes for maintenance/less mode.</param>
    /// <returns>The task.</returns>
    Task RestartInMaintenanceModeAsync(int restartDelaySeconds, int durationMinutes);
}
