using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts.Office365;

/// <summary>
/// Information about a MS365 license assigned to a user
/// </summary>
public class assignedMS365App : GraphObject
{
	/// <summary>
	/// planDisplayName
	/// </summary>
	public string planDisplayName { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// planId
	/// </summary>
	public Guid planId { get => GetMember<Guid>(); set => SetMember(value); }


	/// <summary>
	/// skuDisplayName
	/// </summary>
	public string skuDisplayName { get => GetMember<string>(); set => SetMember(value); }


	/// <summary>
	/// skuId
	/// </summary>
	public string skuId { get => GetMember<string>(); set => SetMember(value); }

	/// <summary>
	/// Service of the plan, and the name of the running app it is matched with
	/// </summary>
	public string service { get => GetMember<string>(); set => SetMember(value); }

	public string appName { get => GetMember<string>(); set => SetMember(value); }

	/// <summary>
	/// Name of the plan, and the package id a matched app takes from it
	/// </summary>
	public string planName { get => GetMember<string>(); set => SetMember(value); }

	public string appPackageId { get => GetMember<string>(); set => SetMember(value); }
}
