using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts.Office365;

/// <summary>
/// Information about an assigned subscribed sku
/// </summary>
public class assignedMS365License : GraphObject
{
	/// <summary>
	/// skuId
	/// </summary>
	public Guid skuId { get => GetMember<Guid>(); set => SetMember(value); }

	/// <summary>
	/// displayName
	/// </summary>
	public string displayName { get => GetMember<string>(); set => SetMember(value); }

	/// <summary>
	/// Plans turned off in the sku, and the plans assigned
	/// </summary>
	public HashSet<Guid> disabledPlans { get => GetMember<HashSet<Guid>>(); set => SetMember(value); }

	public List<assignedMS365App> assignedPlans { get => GetMember<List<assignedMS365App>>(); set => SetMember(value); }
}
