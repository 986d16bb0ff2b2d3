namespace Cyverex.ServiceManager.Backup.Models;

/// <summary>
/// Manages undelete and recreate operations.
/// </summary>
[Flags]
public enum LiveAccessFlags
{
    /// <summary>
    /// There is an existing object to be on a live.
    /// </summary>
    ExistingObject = 0,

    /// <summary>
    /// Undelete is supported for the object. 
    /// </summary>
    UndeleteAllowed = 0b0001,

    /// <summary>
    /// Recreate is supported for the object. 
    /// </summary>
    RecreateAllowed = 0b0010,

    /// <summary>
    /// Objects the accessed object depends on are accessed too.
    /// </summary>
    Recursively = 0b0100,

    /// <summary>
    /// Undelete and recreate are supported. 
    /// </summary>
    Default = UndeleteAllowed | RecreateAllowed
}
