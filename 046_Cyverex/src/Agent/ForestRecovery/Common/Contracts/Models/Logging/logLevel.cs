namespace Cyverex.Agent.ForestRecovery.Common.Contracts.Models.Logging;

/// <summary>
/// Logging filter values.
/// </summary>
public enum logLevel
{
    /// <summary>
    /// All messages.
    /// </summary>
    all,

    /// <summary>
    /// Debug messages only.
    /// </summary>
    debug,

    /// <summary>
    /// Inormation, warning and error messages.
    /// </summary>
    information,

    /// <summary>
    /// Warning and error messages.
    /// </summary>
    warning,

    /// <summary>
    /// Error messages only.
    /// </summary>
    error,

    /// <summary>
    /// Critical messages.
    /// </summary>
    critical,

    /// <summary>
    /// No messages.
    /// </summary>
    none
}
