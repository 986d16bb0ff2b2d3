namespace Cyverex.Agent.ForestRecovery.Common.Contracts;

/// <summary>
/// Message severity.
/// </summary>
public enum Severity
{
    /// <summary>
    /// No recording.
    /// </summary>
    None,

    /// <summary>
    /// Informational message.
    /// </summary>
    Informational,

    /// <summary>
    /// Warning.
    /// </summary>
    Warning,

    /// <summary>
    /// Error.
    /// </summary>
    Error,

    /// <summary>
    /// Debug.
    /// </summary>
    Debug,

    /// <summary>
    /// Success.
    /// </summary>
    Success
}
