using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Office365;

/// <summary>
/// appRoleAssignmentDetails
/// </summary>
public class appRoleAssignmentDetails : GraphObject
{
	/// <summary>
	/// id
	/// </summary>
	[System]
	[DefaultSet]
	[Key]
	public string id { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// appRoleId
	/// </summary>
	[System]
	[DefaultSet]
	public Guid? appRoleId { get => GetMember<Guid?>(); set => SetMember(value); }


	/// <summary>
	/// appRoleName
	/// </summary>
	[System]
	[DefaultSet]
	public string appRoleName { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// appRoleDescription
	/// </summary>
	public string appRoleDescription { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// appRoleClaim
	/// </summary>
	public string appRoleClaim { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// principal
	/// </summary>
	public softLink principal { get => GetMember<softLink>(); set => SetMember(value); }


	/// <summary>
	/// resource
	/// </summary>
	public softLink resource { get => GetMember<softLink>(); set => SetMember(value); }


	/// <summary>
	/// creationTimestamp
	/// </summary>
	public DateTime creationTimestamp { get => GetMember<DateTime>(); set => SetMember(value); }
}
