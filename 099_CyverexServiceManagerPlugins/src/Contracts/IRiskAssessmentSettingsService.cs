using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Plugins.Contracts;

/// <summary>
/// Settings service for threat detection rules with state tracking.
/// </summary>
public interface IRiskAssessmentSettingsService : IRiskAssessmentSettings
{
    /// <summary>
    /// Reload the final values of settings after they have been modified.
    /// </summary>
    Task ReloadAsync();

    /// <summary>
    /// Initialize settings service.
    /// </summary>
    Task InitAsync();

    /// <summary>
    /// Sets the service state.
    /// </summary>
    /// <param name="executionState">State value.</param>
    Task UpdateStateAsync(executionState executionState);
}
