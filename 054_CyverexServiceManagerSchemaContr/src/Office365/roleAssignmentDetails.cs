using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts.Office365;

/// <summary>
/// roleAssignmentDetails
/// </summary>
public class roleAssignmentDetails : GraphObject
{
	/// <summary>
	/// id
	/// </summary>
	[System]
	[DefaultSet]
	public string id { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// startDateTime
	/// </summary>
	[System]
	[DefaultSet]
	public DateTime? startDateTime { get => GetMember<DateTime>(); set => SetMember(value); }


	/// <summary>
	/// endDateTime
	/// </summary>
	[System]
	[DefaultSet]
	public DateTime? endDateTime { get => GetMember<DateTime>(); set => SetMember(value); }


	/// <summary>
	/// memberType
	/// </summary>
	[System]
	[DefaultSet]
	public string memberType { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// assignmentType
	/// </summary>
	[System]
	[DefaultSet]
	public string assignmentType { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// appScopeId
	/// </summary>
	[System]
	[DefaultSet]
	public string appScopeId { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// directoryScopeId
	/// </summary>
	[System]
	[DefaultSet]
	public string directoryScopeId { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// principalId
	/// </summary>
	[System]
	[DefaultSet]
	public string principalId { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// roleDefinitionId
	/// </summary>
	[System]
	[DefaultSet]
	public string roleDefinitionId { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// justification
	/// </summary>
	[System]
	[DefaultSet]
	public string justification { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// roleDefinition
	/// </summary>
	[System]
	[DefaultSet]
	public softLink roleDefinition { get => GetMember<softLink>(); set => SetMember(value); }


	/// <summary>
	/// principal
	/// </summary>
	[System]
	[DefaultSet]
	public softLink principal { get => GetMember<softLink>(); set => SetMember(value); }


	/// <summary>
	/// directoryScope
	/// </summary>
	[System]
	[DefaultSet]
	public softLink directoryScope { get => GetMember<softLink>(); set => SetMember(value); }


	/// <summary>
	/// ticketSystem
	/// </summary>
	[System]
	[DefaultSet]
	public string ticketSystem { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// ticketNumber
	/// </summary>
	[System]
	[DefaultSet]
	public string ticketNumber { get => GetMember<string>(); set => SetMember(value); }
}
