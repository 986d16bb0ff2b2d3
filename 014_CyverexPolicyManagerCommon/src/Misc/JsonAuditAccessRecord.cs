using System;
namespace Cyverex.PolicyManager.Common.Misc
{
/// <summary>
/// Represents single element of type Access written to access audit log in JSON format.
/// </summary>
[Serializable]
public class JsonAuditAccessRecord : JsonAuditPropRecord
{
    /// <summary>
    /// Property which is accessed.
    /// </summary>
    public string Property { get; set; }

    /// <summary>
    /// User defined message related to this access event.
    /// </summary>
    public string Tag { get; set; }
}
}
