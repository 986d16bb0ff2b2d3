using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.Azure;
using Cyverex.ServiceManager.Schema.Contracts.Models.Exchange;

namespace Cyverex.ServiceManager.Schema.Contracts.Office365;

/// <summary>
/// Microsoft Graph managed Tenant object
/// </summary>
[DisableCreation(Value = true)]
[DisableDeletion(Value = true)]
[DisabledUpdate(Value = true)]
public class msGraphTenant : managedLiveSystem
{
	/// <summary>
	/// The cloud environment to which this tenant belongs
	/// </summary>
	[Computed]
	[DefaultSet]
	[HideColumn]
	public azureCloudType? azureCloud
	{
		// The getter reads the member as a nullable value so that an unset cloud stays null.
		get => GetMember<azureCloudType?>();
		set => SetMember(value);
	}

	/// <summary>
	/// The tenant consent state of the terms and conditions in effect
	/// at the time consent was given
	/// </summary>
	[DefaultSet]
	[Computed]
	[HideColumn]
	public consentState? consentState
	{
		// Read as a nullable value, the same way as azureCloud, so that a missing consent stays null.
		get => GetMember<consentState?>();
		set => SetMember(value);
	}


	/// <summary>
	/// Overrides the base member implementation
	/// </summary>
	public msGraphRecycleBin recycleBin
	{
		// Narrows the recycle bin to the Microsoft Graph variant; it is stored through the same
		// member mechanism as other properties.
		get => GetMember<msGraphRecycleBin>();
		set => SetMember(value);
	}

	/// <summary>
	/// The Exchange configuration
	/// </summary>
	public exchangeRoot exchange
	{
		get => GetMember<exchangeRoot>();
		set => SetMember(value);
	}

	/// <summary>
	/// Subscriptions officer and administrator role assignments
	/// </summary>
	public azureRoleAssignment[] azureResourcesAdministrators
	{
		get => GetMember<azureRoleAssignment[]>();
		set => SetMember(value);
	}

	/// <summary>
	/// The managed tenant's role definitions
	/// </summary>
	public azureRoleDefinition[] azureRoleDefinitions
	{
		get => GetMember<azureRoleDefinition[]>();
		set => SetMember(value);
	}

	/// <summary>
	/// True if PIM is available in this tenant
	/// </summary>
	[System]
	public bool isPIMEnabled
	{
		get => GetMember<bool>();
		set => SetMember(value);
	}

	/// <summary>
	/// True if has P1 license
	/// </summary>
	[System]
	public bool aadPremiumP1
	{
		get => GetMember<bool>();
		set => SetMember(value);
	}


	/// <summary>
	/// True if has P2 license
	/// </summary>
	[System]
	public bool aadPremiumP2
	{
		get => GetMember<bool>();
		set => SetMember(value);
	}

	/// <summary>
	/// True if UAL is enabled, False if UAL is disabled, null in all other cases
	/// </summary>
	[System]
	public bool? unifiedAuditLogEnabled
	{
		// Kept nullable so that an unknown state stays distinct from an explicit true or false.
		get => GetMember<bool?>();
		set => SetMember(value);
	}
}
