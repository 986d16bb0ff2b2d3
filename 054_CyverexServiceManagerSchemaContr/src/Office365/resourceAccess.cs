using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts.Office365;

/// <summary>
/// Defines the scopes or application roles a client application is seeking:
///
/// For most applications this resource type identifies a role assignment that defines
/// an API protected in the identified resource.
/// Specifies the required weather scopes or application roles an application is seeking
/// from an API protected by the identified resource.
/// A delegetea is asserted by an access token issued to an application
/// when a user signs-in to the application.
/// An application role is asserted by an access token issued to an application
/// when the application requests a token for itself (without a signed-in user).
///
/// For instance Microsoft Graph for Office 365 and Azure Active Directory Graph use
/// scopes and application roles as resource types that identify an API protected
/// by the respective resource application.
///
///
/// Additionally, this resource also caders for specification of any other application
/// role identified by the consumer application that the identified resource application
/// must define and emit in an issued JWT access token.
///
/// This extends the nominal case to model application requirements on AAD access tokens.
///
/// Finally this type is re-used to capture application constructed roles with a take-all
/// semantics os that the application can assert a role with the following semantics:
/// "REQUIRE RESOURCE.ALL": a valid token must contain any of all avaialble roles
/// defined by the resource type. This applies to both valid delegated token
/// (scopes) as well as to valid application tokens.
/// Roles defined by the consumer application and emmited as role claims are exempt
/// from this case.
/// </summary>
public class resourceAccess : GraphObject
{
    /// <summary>
    /// Constructs a new instance
    /// </summary>
    public resourceAccess()
    {
        // The object type is fixed at construction so every instance is typed before its key
        // members are assigned.
        this.SetObjectType("cyverex.graph.resourceAccess");
    }

    /// <summary>
    /// The client (LHS) identifier for the permission. Required!
    /// For instance:
    /// OAuth2Permission.id = "5778995a-e1bf-45b8-affa-663a9f3f4d04"
    /// ApplicationPermission.id = "5778995a-e1bf-45b8-affa-663a9f3f4d04"
    /// </summary>
    [System]
    [Key]
    [LookupKey]
    public string id
    {
        // One of three key members; the permission is identified by id together with type and
        // resourceAppId, so the same id under another type or resource app is a distinct entry.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the resource access type: 'Scope' or 'Role'
    /// </summary>
    [System]
    [Key]
    [LookupKey]
    public string type
    {
        // Part of the compound key with id and resourceAppId, so a scope and a role sharing one id
        // remain separate.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the resource app identifier
    /// </summary>
    [System]
    [Key]
    [LookupKey]
    public string resourceAppId
    {
        // Completes the compound key; leaving it unset leaves the lookup key incomplete.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// The display name for the permission, intended to be user-facing. Optional.
    /// For instance: "Have full access to user files", ""Create admin-consented apps"".
    /// </summary>
    public string displayName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// The permission description. Optional. For instance:
    /// "Allows the application full access to the signed-in user's files",
    /// "Allows the application to grant other applications which it owns privileged access
    /// to the tenant".
    /// </summary>
    public string description
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets an array of values that indicate whether the scope is
    /// exposed for client authorization to tokens issued for user,
    /// for an application, or both.
    /// </summary>
    public string[] allowedMemberTypes
    {
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// The resource application
    /// </summary>
    public string origin
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the value of the scope claim that the resource app
    /// should expect in the OAuth 2.0 access token.
    /// For example, User.Read.
    /// </summary>
    public string value
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets whether the permission requires consent from an administrator.
    /// Required.
    /// </summary>
    public bool adminConsentRequired
    {
        // A plain bool, so an unset value reads as false and cannot be told apart from an explicit
        // false.
        get => GetMember<bool>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the soft link to the resource service principal.
    /// </summary>
    public softLink resource
    {
        // References the resource service principal by soft link, alongside the resourceAppId key.
        get => GetMember<softLink>();
        set => SetMember(value);
    }
}
