namespace Cyverex.Agent.ForestRecovery.Common.Contracts;

/// <summary>
/// Agent operating mode.
/// </summary>
public enum AgentOperatingMode
{
    /// <summary>
    /// Remote agent mode.
    /// </summary>
    Remote,

    /// <summary>
    /// Local agent mode.
    /// </summary>
    Local
}
