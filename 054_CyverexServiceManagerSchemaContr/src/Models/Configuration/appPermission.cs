namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Granted API permission (application..) but not consented. On the target system the permission
/// must be approved by the global administrator.
/// </summary>
public class appPermission : GraphObject
{
    /// <summary>
    /// Application identifier (GUID).
    /// </summary>
    public string appId { get => GetMember<string>("appId"); set => SetMember(value, "appId"); }

    /// <summary>
    /// Requested API permission name (for example Calendars.Read).
    /// </summary>
    public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }

    /// <summary>
    /// Returns the text representation of the permission.
    /// </summary>
    /// <returns>Object in ID:name format.</returns>
    public override string ToString() => $"{appId} : {name}";
}
