namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Defines the types of event log status that may occur.
/// </summary>
public enum restoreHistoryItemKind
{
    /// <summary>
    /// Object partition detect but nothing matched.
    /// </summary>
    allocated = 0,

    /// <summary>
    /// Object partition executed compare to restore.
    /// </summary>
    processed,

    /// <summary>
    /// Object partition partially restored.
    /// </summary>
    partiallyMatched,

    /// <summary>
    /// Object partition executed compare to restore.
    /// </summary>
    matched
}
