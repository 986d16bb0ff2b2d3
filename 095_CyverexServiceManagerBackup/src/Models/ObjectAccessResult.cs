namespace Cyverex.ServiceManager.Backup.Models;

public enum ObjectAccessResult
{
    /// <summary>
    /// Zero value, meaning no access result was determined.
    /// </summary>
    None = 0,

    /// <summary>
    /// An existing object is active on the server. 
    /// </summary>
    Alive,

    /// <summary>
    /// An existing object is successfully undeleted. 
    /// </summary>
    Undeleted,

    /// <summary>
    /// An existing object has been recreated. 
    /// </summary>
    Recreated,
}
