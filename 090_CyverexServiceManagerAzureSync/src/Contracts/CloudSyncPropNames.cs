namespace Cyverex.ServiceManager.AzureSync.Contracts;

/// <summary>
/// Cloud sync propery names. Used in cloudSyncConfiguration construction and parsing
/// </summary>
public class CloudSyncPropNames
{
	/// <summary>
	/// Agents collection
	/// </summary>
	public const string Agents = "agents";
	/// <summary>
	/// Provisioning job
	/// </summary>
	public const string ProvisioningJob = "provisioningJob";
	/// <summary>
	/// Password hash job
	/// </summary>
	public const string PasswordHashJob = "passwordHashJob";
	/// <summary>
	/// Link to published resource
	/// </summary>
	public const string PublishedResource = "publishedResource";

	/// <summary>
	/// The service principal
	/// </summary>
	public const string ServicePrincipal = "servicePrincipal";
}
