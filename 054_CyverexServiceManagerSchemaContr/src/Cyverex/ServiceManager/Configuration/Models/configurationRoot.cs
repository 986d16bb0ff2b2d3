using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;

namespace Cyverex.ServiceManager.Configuration.Models;

/// <summary>
/// The configuration store of the application
/// </summary>
[DisableDeletion(Value = true)]
public class configurationRoot : singletonEntity
{
	/// <summary>
	/// Jobs known to the Service Manager
	/// </summary>
	public job[] jobs { get; set; }

	/// <summary>
	/// Job group settings
	/// </summary>
	public jobSettings[] jobSettings { get; set; }

	/// <summary>
	/// The managed tenants
	/// </summary>
	public managedTenant[] managedTenants { get; set; }

	/// <summary>
	/// The managed on premise domains
	/// </summary>
	public managedPartition[] managedDomains { get; set; }

	/// <summary>
	/// The managed systems
	/// </summary>
	public managedSystem[] managedSystems { get; set; }

	/// <summary>
	/// The managed hosts
	/// </summary>
	public managedHost[] managedHosts { get; set; }

	/// <summary>
	/// The known agents
	/// </summary>
	public agent[] agents { get; set; }

	/// <summary>
	/// The collection of connection credentials
	/// </summary>
	public connectionCredential[] connectionCredentials { get; set; }

	/// <summary>
	/// The Azure Sync configurations
	/// </summary>
	public azureSyncConfiguration[] syncServers { get; set; }

	/// <summary>
	/// The retention rules
	/// </summary>
	public retentionRule[] retentionRules { get; set; }

	/// <summary>
	/// The saved queries
	/// </summary>
	public savedQuery[] savedQueries { get; set; }

	/// <summary>
	/// The custom event categories
	/// </summary>
	public eventCategory[] eventCategories { get; set; }

	/// <summary>
	/// The pending deletion entities
	/// </summary>
	public deletedEntity[] deletedItems { get; set; }

	/// <summary>
	/// Managed subscriptions
	/// </summary>
	public cloudSubscription[] managedSubscriptions { get; set; }

	/// <summary>
	/// Auxiliary files
	/// </summary>
	public auxiliaryFileObject[] auxiliaryFiles { get; set; }

	/// <summary>
	/// Scripts
	/// </summary>
	public script[] scripts { get; set; }
}
