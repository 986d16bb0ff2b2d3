using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts.Office365;

/// <summary>
/// A Microsoft Graph singleton root entity
/// </summary>
[DisableCreation(Value = true)]
[DisableDeletion(Value = true)]
public class msGraphRoot : singletonEntity
{
	/// <summary>
	/// A collection of supported tenants
	/// </summary>
	public msGraphTenant[] tenants { get; set; }
}
