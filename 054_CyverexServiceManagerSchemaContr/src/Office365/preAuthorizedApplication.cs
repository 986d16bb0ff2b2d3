using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts.Office365;

/// <summary>
/// Defines a pre-authorized client application that the user may not be asked to
/// consent to when the client application requests access.
/// </summary>
public class preAuthorizedApplication : GraphObject
{
	/// <summary>
	/// Constructs a new instance
	/// </summary>
	public preAuthorizedApplication()
	{
		// The object type is fixed at construction so instances are typed before the id key is
		// assigned.
		this.SetObjectType("cyverex.graph.preAuthorizedApplication");
	}

	/// <summary>
	/// The application (client) identifier.
	/// </summary>
	[System]
	[Key]
	[LookupKey]
	public string id
	{
		get => GetMember<string>();
		set => SetMember(value);
	}

	/// <summary>
	/// Gets the pre-authorized application soft link
	/// </summary>
	public softLink application
	{
		get => GetMember<softLink>();
		set => SetMember(value);
	}

	/// <summary>
	/// Gets or sets the client application-requested permissions,
	/// through PreAuthorizedApplication,
	/// to which users are not required to give consent.
	/// </summary>
	public string[] permissions
	{
		// An array of permission values; it may be null when nothing is set.
		get => GetMember<string[]>();
		set => SetMember(value);
	}
}
