/*
 * Checks connectivity to an Azure AD Connect server before an update changes its credential. When
 * the update carries a credential with an account or a password, the missing half is taken from
 * the stored credential and the host name from the update or the stored server. Both are then
 * passed to CheckConnectivityAsync.
 */
using System.Net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.AzureSync;

internal sealed class SyncValidationPolicy : Policy.Contracts.Policy
{
	private readonly IAzureConnectShell azureSync;
	private readonly IEdmEntityType azureConnectSeverType;
	private readonly IRequestService requestService;

	public SyncValidationPolicy(ILog logger, IAzureConnectShell azureSync, IRequestService requestService, ISchema schema)
		: base(logger, PolicyType.Decorator, BuiltinPolicyId.SyncValidation)
	{
		this.azureSync = azureSync;
		this.requestService = requestService;

		azureConnectSeverType = schema.GetEntityType("cyverex.graph.azureADConnectServer");
	}

	public override async Task PreModifyAsync(ModifyRequest request)
	{
		if (request is UpdateEntityRequest && request.EntityType == azureConnectSeverType)
		{
			var updateRequest = request as UpdateEntityRequest;
			var credential = updateRequest.Item.Get("credential") as GraphObject;

			if (credential != null)
			{
				string password = credential.Get<string>("password");
				string account = credential.GetName();

				// With neither account nor password the check is skipped; with only a new
				// password, for example, the account comes from the stored credential, and stays
				// null if none is stored.
				if (account != null || password != null)
				{
					if (account == null || password == null)
					{
						var persistedCred = await requestService.TryGetAsync(GraphPath.Build(request.Path.ToString(true), "credential"));

						account = account ?? persistedCred?.GetName();
						password = password ?? persistedCred?.Get<string>("password");
					}

					// A renamed server is tested under its new name; otherwise the stored object's
					// name is used.
					var hostname = updateRequest.Item.GetName() ?? (await requestService.GetAsync(request.Path.ToString(true))).GetName();

					await azureSync.CheckConnectivityAsync(hostname, new NetworkCredential(account, password));
				}
			}
		}
	}
}
