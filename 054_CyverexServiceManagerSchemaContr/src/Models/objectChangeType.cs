namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Defines the types of change events that may occur.
/// </summary>
public enum objectChangeType
{
    /// <summary>
    /// No change type specified (not a valid value).
    /// </summary>
    none,

    /// <summary>
    /// New object has been created.
    /// </summary>
    created,

    /// <summary>
    /// Existing object has been deleted.
    /// </summary>
    deleted,

    /// <summary>
    /// Existing object has been modified (some of its properties have changed).
    /// </summary>
    modified,

    /// <summary>
    /// Deleted object has been undeleted (="recovered").
    /// </summary>
    undeleted,

    // The values below are the backup module's (095) change types.
    copied,
    links,
    ForceDelete,
    reTired,
    disappeared,
    ConflictResolved
}
