namespace Cyverex.ServiceManager.Backup.Models;

/// <summary>
/// Kind of change recorded for a property. It separates structural changes from forward links and
/// generated backward links.
/// </summary>
public enum PropChangeKind
{
    /// <summary>
    /// Creation
    /// </summary>
    Creation,

    /// <summary>
    /// Regular property changes. 
    /// </summary>
    StructuralUpdate,

    /// <summary>
    /// Forward links changes, like capabilities, adUnits, groups, e.t.c. 
    /// </summary>
    LinkUpdate,

    /// <summary>
    /// Backward links changes, e.g. member's managers, members etc.
    /// </summary>
    GeneratedLinkUpdate,
}
