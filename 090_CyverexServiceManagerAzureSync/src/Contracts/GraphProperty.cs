using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.AzureSync;

/// <summary>
/// Property names read from the cloud sync published resources, groups and service principals
/// </summary>
internal static class GraphProperty
{
	public const string All = PropName.All;
	public const string Scope = PropName.Scope;
	public const string Domain = "domain";
	public const string Dns = "dns";
	public const string TenantId = "tenantId";
	public const string DisplayName = PropName.DisplayName;
	public const string AppDisplayName = PropName.AppDisplayName;

	/// <summary>
	/// Separator between a sync group's name and the rest of the names derived from it
	/// </summary>
	public const string ArgumentConcat = "_";
}
