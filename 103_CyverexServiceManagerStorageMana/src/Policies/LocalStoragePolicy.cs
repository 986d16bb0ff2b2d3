/*
 * Answers a get on the host navigation of a local file storage. It reads only the storage's
 * hostId, fetches that managed host and sets it as the request result, marking this policy as the
 * handler.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.Management.Policies;

internal sealed class LocalStoragePolicy : Policy.Contracts.Policy
{
	private readonly IEdmEntityType storageType;
	private readonly IEdmNavigationProperty hostProperty;
	private readonly IRequestService requestService;

	public LocalStoragePolicy(ILog logger, ISchema schema, IRequestService requestService) : base(logger,
		PolicyType.Static, BuiltinPolicyId.LocalStorage)
	{
		this.storageType = schema.GetEntityType("cyverex.graph.localFileStorage");
		// PreGetAsync matches requests by comparing against this resolved property.
		this.hostProperty = schema.GetNavigationProperty(this.storageType, "host");

		this.requestService = requestService;
	}

	public override async Task PreGetAsync(GetObjectRequest request)
	{
		// Gets on other properties or other kinds of requests pass through untouched.
		if (request is GetNavigationRequest get && get.Property == this.hostProperty)
		{
			var value = await this.GetHostAsync(get.ParentEntityId);

			request.SetResult(value);
			request.SetHandlerId(Id);
		}
	}

	private async Task<GraphObject> GetHostAsync(string storageId)
	{
		// Only the hostId attribute is requested, with the InternalOnly flow.
		var storage = await this.requestService.TryGetAsync<localFileStorage>(
			GraphPath.Build(GraphPath.Storages, storageId), new[] { "hostId" }, null,
			ExecutionFlow.InternalOnly);

		// Both a missing storage and an empty hostId end up as NotFoundException.
		if (string.IsNullOrEmpty(storage?.hostId))
			throw new NotFoundException();

		return await this.requestService.GetAsync(GraphPath.Build(GraphPath.ManagedHosts, storage?.hostId),
			attributes: null, options: null, flow: ExecutionFlow.Silent);
	}
}
