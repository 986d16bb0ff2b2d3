namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// The basic description of the API permission (also called scope in OAuth) is available here.
/// </summary>
public class appPermissionDetails : appPermission
{
    /// <summary>
    /// API permission GUID.
    /// </summary>
    public string id { get => GetMember<string>("id"); set => SetMember(value, "id"); }

    /// <summary>
    /// The API permission is currently granted.
    /// </summary>
    public bool enabled { get => GetMember<bool>("enabled"); set => SetMember(value, "enabled"); }

    /// <summary>
    /// API permission requires administrator consent.
    /// </summary>
    public bool adminConsentRequired { get => GetMember<bool>("adminConsentRequired"); set => SetMember(value, "adminConsentRequired"); }

    /// <summary>
    /// Display name of the API where the API permission is granted.
    /// </summary>
    public string applicationDisplayName { get => GetMember<string>("applicationDisplayName"); set => SetMember(value, "applicationDisplayName"); }

    /// <summary>
    /// Optional title of the API permission displayed in the Microsoft admin console.
    /// </summary>
    public string adminConsentDisplayName { get => GetMember<string>("adminConsentDisplayName"); set => SetMember(value, "adminConsentDisplayName"); }

    /// <summary>
    /// Optional API permission description shown in the Microsoft admin center.
    /// </summary>
    public string adminConsentDescription { get => GetMember<string>("adminConsentDescription"); set => SetMember(value, "adminConsentDescription"); }

    /// <summary>
    /// Optional public name of the API permission displayed in the admin web interface.
    /// </summary>
    public string userConsentDisplayName { get => GetMember<string>("userConsentDisplayName"); set => SetMember(value, "userConsentDisplayName"); }

    /// <summary>
    /// Optional API permission description shown in the admin web app.
    /// </summary>
    public string userConsentDescription { get => GetMember<string>("userConsentDescription"); set => SetMember(value, "userConsentDescription"); }
}
