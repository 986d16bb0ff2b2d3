using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts.Office365;

/// <summary>
/// The contained proxy of <see cref="permissionGrant"/>
/// </summary>
public class permissionGrantEntity : entity
{

	/// <summary>
	/// The object or reference id of the client service principal
	/// </summary>
	public softLink client { get => GetMember<softLink>(); set => SetMember(value); }

	/// <summary>
	/// The object or reference id of the principal service principal
	/// </summary>
	public softLink principal { get => GetMember<softLink>(); set => SetMember(value); }

	/// <summary>
	/// The object or reference id of the resource service principal
	/// </summary>
	public softLink resource { get => GetMember<softLink>(); set => SetMember(value); }

	/// <summary>
	/// Indicates if authorization is granted for the client
	/// application to impersonate all users or only a specific user.
	/// AllPrincipals indicates authorization to impersonate all users.
	/// Principal indicates authorization to impersonate a specific user.
	/// </summary>
	public consentType consentType { get => GetMember<consentType>(); set => SetMember(value); }

	/// <summary>
	/// The display name for the permission, intended to be user-facing. Optional.
	/// </summary>
	public string displayName { get => GetMember<string>(); set => SetMember(value); }

	/// <summary>
	/// The permission description. Optional.
	/// </summary>
	public string description { get => GetMember<string>(); set => SetMember(value); }

	/// <summary>
	/// AllPrincipals means the permission has been granted for all principals in the organization.
	/// Principal means the permission has been granted for one specific principal.
	/// </summary>
	public scopeType scopeType { get => GetMember<scopeType>(); set => SetMember(value); }

	/// <summary>
	/// Space separated list of scopes that the client service principal is authorized to request,
	/// e.g. "User.Read Files.ReadWrite". Required!
	/// </summary>
	public string scopeValue { get => GetMember<string>(); set => SetMember(value); }
}
