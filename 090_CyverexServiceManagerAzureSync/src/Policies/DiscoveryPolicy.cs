using System;
using System.Threading.Tasks;
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.AzureSync.Policies;

/// <summary>
/// Policy that performs AzureADSync Server discovery
/// </summary>
internal sealed class DiscoveryPolicy : Policy.Contracts.Policy
{
	/// <summary>
	/// Default constructor
	/// </summary>
	/// <param name="logger">Logger instance</param>
	/// <param name="requestService">Service used to communicate with the Provider.</param>
	/// <param name="uriFormatter">Portal URL formater service</param>
	/// <param name="azureSyncDiscovery">Azure Sync discovery service</param>
	/// <param name="azureCloudSyncService">Azure cloud sync service</param>
	/// <param name="schema">Schema.</param>
	public DiscoveryPolicy(ILog logger,
		IRequestService requestService,
		IPortalUriFormatter uriFormatter,
		IAzureADConnectDiscovery azureSyncDiscovery,
		IAzureCloudSyncService azureCloudSyncService,
		ISchema schema) : base(logger, PolicyType.Builtin, Policy.Contracts.BuiltinPolicyId.SyncDiscovery)
	{
		// The four entity types are resolved once here, so a schema missing any of these names
		// shows up when the policy is built, not per request.
		this.partitionType = schema.GetEntityType("cyverex.graph.managedPartition");
		this.tenantType = schema.GetEntityType("cyverex.graph.managedTenant");
		this.baseSyncServerType = schema.GetEntityType("cyverex.graph.azureSyncConfiguration");
		this.azureConnectSeverType = schema.GetEntityType("cyverex.graph.azureADConnectServer");

		this.requestService = requestService;
		this.azureSyncDiscovery = azureSyncDiscovery;
		this.azureCloudSyncService = azureCloudSyncService;
		this.uriFormatter = uriFormatter;
	}

	/// <summary>
	/// Runs a discovery after creating a tenant/partition.
	/// </summary>
	/// <param name="request">Request object</param>
	public override async Task PostCreateAsync(CreateRequest request)
	{
		// Tenant creation always triggers discovery; a partition only does so once it carries a
		// domainSid, so partitions without one are skipped.
		if(//Tenant - creating a new sync server
		   request.EntityType == this.tenantType ||
		   //Partition - re-scan the server
		   (request.EntityType.IsOrInheritsFrom(this.partitionType) &&
		    request.Item.IsNotNullValue("domainSid"))
		  )
		{
			// Discovery failures are logged and swallowed so that a failing sync server never
			// fails the tenant or partition creation itself.
			try
			{
				// The two discoveries run one after another; if the first throws, the cloud sync
				// discovery is skipped for this request.
				await this.azureSyncDiscovery.DiscoverAndPersistAsync();
				await this.azureCloudSyncService.DiscoverAndPersistAsync();
			}
			catch(Exception ex)
			{
				this.logger.Warn("Failed to perform Azure Sync discovery", ex);
			}
		}
	}

	/// <summary>
	/// Pre-delete task
	/// </summary>
	/// <param name="request">Request object</param>
	public override async Task PreDeleteAsync(DeleteRequest request)
	{
		// Entity is a sync server, get a crendential Id that will be used to delete the object after deletion
		if(request.EntityType.IsOrInheritsFrom(this.azureConnectSeverType))
		{
			try
			{
				// The credential link is read before deletion because once the server is gone the
				// link can no longer be followed from it.
				var credential = await requestService.TryGetAsync(GraphPath.Build(GraphPath.SyncServers, request.EntityId, "cyverex.graph.azureADConnectServer",
					"credential"),
					new[] { "id" },
					null,
					ExecutionFlow.Policy, true);

				// The credential is stashed as policy data under this policy's Id so
				// PostDeleteAsync can pick it up; a null credential is stored as is.
				var newObj = new GraphObject();
				newObj.Set("credential", credential);
				request.SetPolicyData(this.Id, newObj);
			}
			catch(Exception ex)
			{
				// A failure here only means the credential will not be cleaned up after deletion;
				// the delete itself goes on.
				this.logger.Warn("Failed to handle tenant pre-delete action", ex);
			}
		}
	}

	/// <summary>
	/// Post-delete task
	/// </summary>
	/// <param name="request">Request object</param>
	public override async Task PostDeleteAsync(DeleteRequest request)
	{
		// Entity is a sync server - do a post deletion cleanup
		if(request.EntityType.IsOrInheritsFrom(this.azureConnectSeverType))
		{
			this.logger.Info("Sync server post deletion cleanup. Id: " + request.EntityId);
			var policyData = request.GetPolicyData(this.Id);
			// Policy data is absent when the pre-delete lookup failed, so a null here just skips
			// the cleanup.
			var newObj = policyData as GraphObject;
			// If we have some data, we will try to delete credential if it exisits and is not
			// attached to any other sync server
			// (Servers use this useless credential for their own deletion, so we can have one for multiple)
			if(newObj != null)
			{
				var credential = newObj.Get("credential") as GraphObject;
				// Valid sync server with credential
				if(credential != null)
				{
					// Runs only after the server is deleted, so that server no longer counts as a
					// reference to the credential.
					await DeleteCredentialAsync(credential.GetId());
				}
			}
		}
	}

	/// <summary>
	/// Pre-execution task
	/// </summary>
	/// <param name="request">Request object</param>
	public override async Task PreExecuteAsync(ActionRequest request)
	{
		//No action on inline operation
		if(request.IsMultiTarget == false)
		{
			// Only multi-target requests are intercepted; other requests are left to the normal
			// handling.
			return;
		}

		if(request.IsMatch("addCloudSyncConfiguration", this.baseSyncServerType))
		{
			// A missing parameter defaults to null, and a null link or one with an empty
			// objectPath is rejected before any cloud call.
			var softLink = request.GetParameter<softLink>("publishedResource", null);
			if(string.IsNullOrEmpty(softLink?.objectPath))
			{
				throw new BadRequestException(Resources.Errors.AzureSync_CloudSyncNotSpecified);
			}
			// Setting the handler Id after the call marks the request as handled; if the call
			// throws, the request is not marked.
			await this.azureCloudSyncService.CreateConfigurationAsync(softLink);

			//Cancel the request. We handled it.
			request.SetHandlerId(this.Id);
		}
		else if(request.IsMatch("addAzureADConnectServer", this.baseSyncServerType))
		{
			// All three parameters are required; the first empty one rejects the request before
			// any server is contacted.
			var name = request.GetParameter<string>("name");
			if(name.IsEmpty())
			{
				throw new BadRequestException();
			}
			var account = request.GetParameter<string>("account");
			if(account.IsEmpty())
			{
				throw new BadRequestException();
			}
			var password = request.GetParameter<string>("password");
			if(password.IsEmpty())
			{
				throw new BadRequestException();
			}
			await this.azureSyncDiscovery.AddServerAsync(name, account, password);

			//Cancel the request. We handled it.
			request.SetHandlerId(this.Id);
		}
	}

	/// <summary>
	/// Post-execution task
	/// </summary>
	/// <param name="request">Request object</param>
	public override async Task PostExecuteAsync(ActionRequest request)
	{
		if(request.IsMatch("effectiveActionAnnotations", this.baseSyncServerType))
		{
			// Anything other than a list of annotations is left untouched.
			var result = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
			if(result == null)
			{
				return;
			}

			var actionAnnotation = result.GetOperationAnnotation("cyverex.graph.addCloudSyncConfiguration");
			if(actionAnnotation == null)
			{
				return;
			}
			// Only the existence of a tenant matters, so the search asks for the id alone and
			// takes the first hit.
			var tenantResult = await requestService.SearchFirstAsync(GraphPath.Tenants, new[] { "id" }, flow: ExecutionFlow.Policy);
			if(tenantResult == null)
			{
				// With no tenant yet, the add action gets a confirmation text that links to the
				// tenant creation page, opened in a new window.
				var message = Resources.Messages.AzureSync_NoTenant.SafeFormat(
						this.uriFormatter.BuildTypedReference(GraphPath.Tenants, "cyverex.graph.managedTenant",
							Resources.Messages.AzureSync_AddTenant, request.Context, "_blank"));
				actionAnnotation.Set(Schema.Contracts.Constants.ShortTerms.ConfirmationText, message);
			}
		}
	}

	/// <summary>
	/// Tries to delete a credential entity if it is not attached to any other sync server
	/// (Servers use this useless credential for their own deletion, so we can have one for multiple)
	/// </summary>
	/// <param name="credentialId">Credential Id</param>
	private async Task DeleteCredentialAsync(string credentialId)
	{
		try
		{
			//If this credential is attached as object security to some other server, we can't
			// delete it and exit
			var someOtherServerRef = await requestService.SearchAllAsync(GraphPath.Build(GraphPath.Credentials, credentialId, "connectedSystems"),
				new[] { "objectName" }, flow: ExecutionFlow.Internal);
			// Another server still linked through connectedSystems keeps the credential; their
			// names are logged and nothing is deleted.
			if(someOtherServerRef.Any())
			{
				var refs = String.Join(", ", someOtherServerRef.Select(item => item.GetObjectName()));
				logger.Info($"Credentials {credentialId} won't be deleted due to existing refs : {refs}");
				return;
			}

			logger.Info($"Deleting credential {credentialId}.");
			await this.requestService.DeleteAsync(GraphPath.Build(GraphPath.Credentials, credentialId), ExecutionFlow.Internal);
		}
		catch(Exception ex)
		{
			// Cleanup failures are only logged, so a leftover credential never fails the server
			// deletion.
			this.logger.Warn($"Failed to delete a credential entity: {credentialId}", ex);
		}
	}

	#region Privates
	private readonly IEdmEntityType tenantType;
	private readonly IEdmEntityType partitionType;
	private readonly IEdmEntityType baseSyncServerType;
	private readonly IEdmEntityType azureConnectSeverType;
	private readonly IRequestService requestService;
	private readonly IAzureADConnectDiscovery azureSyncDiscovery;
	private readonly IAzureCloudSyncService azureCloudSyncService;
	private readonly IPortalUriFormatter uriFormatter;
	#endregion
}
