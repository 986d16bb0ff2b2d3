using Cyverex.Agent.ForestRecovery.Common.Contracts.Configuration;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts.Configuration;

/// <summary>
/// Reads and writes a section in a JSON configuration file.
/// </summary>
public interface IConfigurationFile
{
    /// <summary>
    /// Serializes and writes the given section to JSON.
    /// </summary>
    /// <param name="name">Section name.</param>
    /// <param name="section">Section object.</param>
    void Set(string name, object section);

    /// <summary>
    /// Forces a reload of configuration values from the file.
    /// </summary>
    void Reload();
}
