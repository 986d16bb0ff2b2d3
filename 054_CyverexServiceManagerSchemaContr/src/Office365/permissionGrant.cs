using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts.Office365;

/// <summary>
/// A permission grant to a client service principal
/// </summary>
public class permissionGrant : GraphObject
{
	/// <summary>
	/// Constructs a new instance
	/// </summary>
	public permissionGrant()
	{
		// The object type is fixed at construction so instances are recognised as this type before
		// any property is set.
		this.SetObjectType("cyverex.graph.permissionGrant");
	}


	/// <summary>
	/// The identifier of the client service principal. Required.
	/// </summary>
	[System]
	[Key]
	[LookupKey]
	public string id
	{
		// The key and lookup key of the grant; per its summary it holds the client service
		// principal identifier and must be set.
		get => GetMember<string>();
		set => SetMember(value);
	}

	/// <summary>
	/// The soft link to a client service principal
	/// </summary>
	public softLink client
	{
		// A soft link, not a contained object, so the client service principal is referenced
		// rather than embedded.
		get => GetMember<softLink>();
		set => SetMember(value);
	}

	/// <summary>
	/// The soft link to a principal service principal
	/// </summary>
	public softLink principal
	{
		get => GetMember<softLink>();
		set => SetMember(value);
	}

	/// <summary>
	/// The soft link to a resource service principal
	/// </summary>
	public softLink resource
	{
		get => GetMember<softLink>();
		set => SetMember(value);
	}

	/// <summary>
	/// Indicates if authorization is granted for the client
	/// application to impersonate all users or only a specific user.
	/// AllPrincipals indicates authorization to impersonate all users.
	/// Principal indicates authorization to impersonate a specific user.
	/// </summary>
	public consentType consentType { get => GetMember<consentType>(); set => SetMember(value); }

	/// <summary>
	/// Gets or sets a value indicating if it is an administratively granted consent
	/// </summary>
	public bool isAdminConsent { get => GetMember<bool>(); set => SetMember(value); }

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
