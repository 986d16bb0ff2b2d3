/*
 * Decorates search, get and action requests on Azure sync entity types with calls to the cloud
 * sync, Azure AD Connect and sync runner services. The constructor looks up the entity types and
 * the agents navigation once by name, and each request compares against them by reference. Agent
 * searches are answered from the cloud sync service, gets fill job and schedule attributes on the
 * returned item, and azureDeltaSync actions start a sync for the matching type.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using static Cyverex.ServiceManager.AzureSync.Extensions.AzureSyncGraphExtension;

namespace Cyverex.ServiceManager.AzureSync;

internal sealed class SyncPolicy : Policy.Contracts.Policy
{
	private readonly IAzureSyncRunner azureSyncRunner;
	private readonly IAzureCloudSyncService cloudSyncService;
	private readonly IAzureADConnectService azureADConnectService;
	private readonly IEdmEntityType liveDomainType;
	private readonly IEdmEntityType syncSeverType;
	private readonly IEdmEntityType cloudSyncType;
	private readonly IEdmEntityType agentType;
	private readonly IEdmEntityType azureConnectSeverType;
	private readonly IEdmNavigationProperty agentsNavProperty;
	private readonly IRequestService requestService;
	private readonly IRuntimeQuery runtimeQuery;

	public SyncPolicy(
		ILog logger,
		IRuntimeQuery runtimeQuery,
		IAzureSyncRunner azureSyncRunner,
		IAzureCloudSyncService cloudSyncService,
		IAzureADConnectService azureADConnectService,
		IRequestService requestService,
		ISchema schema)
		: base(logger, PolicyType.Decorator, BuiltinPolicyId.AzureSync)
	{
		this.azureSyncRunner = azureSyncRunner;
		this.cloudSyncService = cloudSyncService;
		this.azureADConnectService = azureADConnectService;
		this.requestService = requestService;
		this.runtimeQuery = runtimeQuery;

		liveDomainType = schema.GetEntityType("microsoft.ad.msAdPartition");
		syncSeverType = schema.GetEntityType("cyverex.graph.azureSyncConfiguration");
		azureConnectSeverType = schema.GetEntityType("cyverex.graph.azureADConnectServer");
		cloudSyncType = schema.GetEntityType("cyverex.graph.azureADCloudSyncConfiguration");
		agentType = schema.GetEntityType("microsoft.graph.onPremisesAgent");
		// This is the navigation that SchemaBuilder.OnPostBuild adds to the cloud sync type.
		agentsNavProperty = schema.GetNavigationProperty(cloudSyncType, "agents");
	}


	public override async Task PreSearchAsync(SearchRequest request)
	{
		// Only agent searches whose path ends with the agents navigation are handled; the
		// configuration key is the last key of the cloud sync type in that path.
		if (request.EntityType == agentType && request.Path.LastNavigationProperty() == agentsNavProperty)
		{
			var agents = await cloudSyncService.GetAgentsAsync(request.Path.LastKeyByType(cloudSyncType));

			// The fetched agents are passed to runtimeQuery.Apply with the request, then the
			// request is marked with this policy's Id as handler.
			runtimeQuery.Apply(agents, request);
			
			request.SetHandlerId(Id);
		}
	}


	public override async Task PostGetAsync(GetObjectRequest request)
	{
		GraphObject response;

		// The service is called only when all attributes or the computed ones are requested and a
		// stored item came back; a null service result sets the attribute to null.
		if (request.EntityType == azureConnectSeverType &&
		    request.Attributes.IsAllOrSelectedAnyOf("scheduleSettings"))
		{
			response = request.GetResponse().Item;
			if (response != null)
			{
				var schedulerSettings = await azureADConnectService.GetSchedulerAsync(request.Path.LastKey);

				response.Set("scheduleSettings", schedulerSettings?.Convert());
			}
		}
		else if (request.EntityType == cloudSyncType &&
		         request.Attributes.IsAllOrSelectedAnyOf("provisioningJob", "passwordHashJob"))
		{
			response = request.GetResponse().Item;
			if (response != null)
			{
				var jobs = await cloudSyncService.GetSyncJobsAsync(request.Path.LastKey);

				response.Set("provisioningJob", jobs?.ProvisioningJob);
				response.Set("passwordHashJob", jobs?.PasswordHashJob);
			}
		}
	}


	public override async Task PreExecuteAsync(ActionRequest request)
	{
		// Branches are tested in order msAdPartition, azureADConnectServer, cloud sync, so a type
		// matching several takes the first; a type matching none, such as the base
		// azureSyncConfiguration, is left unhandled.
		if (request.IsMatch("azureDeltaSync"))
		{
			if (request.EntityType.IsOrInheritsFrom(liveDomainType))
			{
				request.SetHandlerId(Id);
				await azureSyncRunner.StartDomainSyncAsync(new[] { request.Path.LastKey });
			}
			else if (request.EntityType.IsOrInheritsFrom(azureConnectSeverType))
			{
				request.SetHandlerId(Id);
				await azureADConnectService.StartDeltaPolicyAsync(request.Path.LastKey, false);
			}
			else if (request.EntityType.IsOrInheritsFrom(cloudSyncType))
			{
				request.SetHandlerId(Id);
				await cloudSyncService.StarSyncJobsAsync(request.Path.LastKey);
			}
		}
	}
}
