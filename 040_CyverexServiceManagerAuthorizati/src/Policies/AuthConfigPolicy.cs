/*
 * Passes updates of one fixed settings entity to the auth configuration service. The submitted
 * values are validated before the update, and the result is applied after it. Requests for any
 * other entity type or key, and modify requests that are not entity updates, are ignored by both
 * hooks.
 */
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using ILog = log4net.ILog;

namespace Cyverex.ServiceManager.Authorization.Policies;

public sealed class AuthConfigPolicy : Policy.Contracts.Policy
{
	private readonly IAuthConfigService configService;

	private readonly IEdmEntityType authSettingType;

	private readonly IEdmEntityType componentSettingType;

	public AuthConfigPolicy(ILog logger, ISchema schema, IAuthConfigService configService)
		: base(logger, PolicyType.Pre, BuiltinPolicyId.AuthConfig)
	{
		this.configService = configService;
		componentSettingType = schema.GetEntityType("cyverex.graph.componentSettings");
		authSettingType = schema.GetEntityType("cyverex.graph.authenticationSettings");
	}

	public override async Task PreModifyAsync(ModifyRequest request)
	{
		if (!IsAuthSettingsRequest(request) || !(request is UpdateEntityRequest))
		{
			return;
		}
		GraphObject parameter = (request as UpdateEntityRequest).Item;
		await configService.ValidateAsync(parameter);
	}

	public override async Task PostModifyAsync(ModifyRequest request)
	{
		if (!IsAuthSettingsRequest(request) || !(request is UpdateEntityRequest updateRequest))
		{
			return;
		}
		// Configures from the response item returned by the update, not from the submitted Item
		// that PreModifyAsync validated.
		GraphObject configuration = updateRequest.GetResponse().Item;
		await configService.ConfigureAsync(configuration);
	}

	private bool IsAuthSettingsRequest(Request request)
	{
		// Either settings type qualifies, but only when the last path key matches this fixed id.
		return (request.EntityType == componentSettingType || request.EntityType == authSettingType) && request.Path.LastKey.IsIdEqual("9481015A-BD2D-45E8-B913-AD8DA17BB7DC");
	}
}
