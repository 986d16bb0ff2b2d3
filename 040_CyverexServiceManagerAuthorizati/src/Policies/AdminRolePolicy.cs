/*
 * A pre-policy for authority principal entities that resolves each principal against Windows or
 * Azure AD on create and update, fills in its externalId, alternateName and externalSystemId, and
 * rejects duplicates with a ConflictException. On create, the requested assignedRole is stored as
 * policy data under this policy's Id so that PostCreateAsync can link the new principal to a role.
 * Requests under the admins path always get GlobalAdmin. PostGetAsync fills assignedRoles with the
 * names of the linked roles. Every handler returns early unless the request targets the principal
 * entity type resolved from the schema in the constructor.
 */
using Cyverex.ServiceManager.Authorization.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using ILog = log4net.ILog;
using Authority = Cyverex.ServiceManager.Schema.Contracts.Models.Authority;

namespace Cyverex.ServiceManager.Authorization.Policies;

internal sealed class AdminRolePolicy : Policy.Contracts.Policy
{
	/// <summary>
	/// Attributes that identify a principal for lookup. An update touching any of them triggers a
	/// fresh lookup, and they double as the select list when reading the stored object.
	/// </summary>
	private static readonly string[] criticalAttrs = new string[3]
	{
		"name",
		"source",
		"type"
	};

	private readonly IEdmEntityType principalEntityType;

	private readonly IPrincipalLookupService lookupService;

	private readonly IRequestService requestService;

	public AdminRolePolicy(ILog logger, ISchema schema, IRequestService requestService, IPrincipalLookupService lookupService)
		: base(logger, PolicyType.Pre, BuiltinPolicyId.AdminRole)
	{
		principalEntityType = schema.GetEntityType("cyverex.graph.authorityPrincipal");
		this.requestService = requestService;
		this.lookupService = lookupService;
	}

	public override async Task PreCreateAsync(CreateRequest request)
	{
		if (!IsAdminPrincipalRequest(request))
		{
			return;
		}
		GraphObject adminEntity = request.Item;
		string adminName = adminEntity.Get<string>("name");
		// Unset source and type default to Windows/Active Directory and user, the same defaults
		// used by the lookup and validation below.
		Authority.sourceAuthority adminSource = adminEntity.Get("source", Authority.sourceAuthority.windowsOrActiveDirectory);
		Authority.principalType adminType = adminEntity.Get("type", Authority.principalType.user);
		string adminId = adminEntity.Get<string>("externalId");
		logger.Warn($"Admin role request. Name: {adminName} Type: {adminType} Source type: {adminSource} ExtId: {adminId}");
		// A caller-supplied externalId skips the directory lookup, and validation then checks that
		// id as given.
		if (adminId == null)
		{
			PrincipalLookupResult principalLookup = await LookupPrincipalAsync(adminName, adminType, adminSource);
			logger.Warn($"Principal found. Type: {adminType} Id: {principalLookup.Id} Name: {principalLookup.Name} AltName: {principalLookup.AlternateName} System: {principalLookup.SystemId}");
			// Values the caller already set are kept.
			adminEntity.Set("externalId", adminEntity.Get<string>("externalId") ?? principalLookup.Id);
			adminEntity.Set("alternateName", adminEntity.Get<string>("alternateName") ?? principalLookup.AlternateName);
			adminEntity.Set("externalSystemId", adminEntity.Get<string>("externalSystemId") ?? principalLookup.SystemId);
		}
		// The role is kept as policy data because PostCreateAsync reads it back through
		// GetRoleAsync after the entity is created.
		GraphObject entity = new GraphObject();
		entity.Set("assignedRole", adminEntity.Get<Authority.principalRole?>("assignedRole"));
		request.SetPolicyData(base.Id, entity);
		// Runs after the lookup so the duplicate filter sees the resolved externalId.
		await ValidateAdminAsync(adminEntity);
	}

	public override async Task PreModifyAsync(ModifyRequest request)
	{
		// Only whole-entity updates are handled; other modify requests pass through untouched.
		if (!IsAdminPrincipalRequest(request) || !(request is UpdateEntityRequest))
		{
			return;
		}
		GraphObject adminEntity = (request as UpdateEntityRequest).Item;
		// For example, an update that sets only "name" gives a count of 1, so source and type are
		// loaded from the stored object before the lookup.
		int adminAttrCount = criticalAttrs.Count((string attr) => adminEntity.IsValueSet(attr));
		if (adminAttrCount == 0)
		{
			return;
		}
		string adminId = adminEntity.Get<string>("externalId");
		// An explicit externalId on update skips both the lookup and the duplicate check.
		if (adminId != null)
		{
			return;
		}
		// When all three attributes are in the update, the stored object is not read.
		if (adminAttrCount != criticalAttrs.Length)
		{
			GraphObject originalEntity = await requestService.TryGetAsync(new string[1]
			{
				request.Path.ToString(true)
			}, criticalAttrs);
			// If the stored object is not found, the missing attributes stay unset and fall back
			// to the defaults below.
			if (originalEntity != null)
			{
				foreach (string attr in criticalAttrs)
				{
					if (!adminEntity.IsValueSet(attr))
					{
						adminEntity.Set(attr, originalEntity.Get(attr));
					}
				}
			}
		}
		string adminName = adminEntity.Get<string>("name");
		Authority.sourceAuthority adminSource = adminEntity.Get("source", Authority.sourceAuthority.windowsOrActiveDirectory);
		Authority.principalType adminType = adminEntity.Get("type", Authority.principalType.user);
		PrincipalLookupResult lookupResult = await LookupPrincipalAsync(adminName, adminType, adminSource);
		logger.Info($"Principal found. Id: {lookupResult.Id} Name: {lookupResult.Name} AltName: {lookupResult.AlternateName} System: {lookupResult.SystemId}");
		// externalId was null here, so it always takes the looked-up id; alternateName and
		// externalSystemId keep any value the caller set.
		adminEntity.Set("externalId", adminEntity.Get<string>("externalId") ?? lookupResult.Id);
		adminEntity.Set("alternateName", adminEntity.Get<string>("alternateName") ?? lookupResult.AlternateName);
		adminEntity.Set("externalSystemId", adminEntity.Get<string>("externalSystemId") ?? lookupResult.SystemId);
		// Passing the object's key excludes the principal being updated from its own duplicate
		// search.
		await ValidateAdminAsync(adminEntity, request.Path.LastKey);
	}

	public override async Task PostCreateAsync(CreateRequest request)
	{
		if (!IsAdminPrincipalRequest(request))
		{
			return;
		}
		GraphObject adminEntity = request.CreatedEntity;
		// Null when no role name applies or no role with that claim exists; creation still
		// succeeds without a link.
		string adminRolePath = await GetRoleAsync(request, adminEntity);
		if (adminRolePath == null)
		{
			logger.Info("Admin role was not found.");
			return;
		}
		await requestService.LinkAsync(new string[2]
		{
			adminEntity.GetObjectPath(),
			"roles"
		}, new string[1] { adminRolePath });
		logger.Info($"role {adminRolePath} is assigend to {adminEntity.GetName()}");
	}

	public override async Task PostGetAsync(GetObjectRequest request)
	{
		// The extra search runs only when assignedRoles is requested, either explicitly or through
		// an all-attributes select.
		if (IsAdminPrincipalRequest(request) && request.Attributes.IsAllOrSelectedAnyOf("assignedRoles"))
		{
			GraphObject entity = request.GetResponse().Item;
			List<Authority.authorityRole> roles = await requestService.SearchAllAsync<Authority.authorityRole>(GraphPath.Build(GraphPath.Principals, entity.GetId(), "roles"), new string[1] { "name" });
			entity.Set("assignedRoles", roles.Select((Authority.authorityRole x) => x.name).ToArray());
		}
	}

	private async Task ValidateAdminAsync(GraphObject principal, string id = null)
	{
		Authority.sourceAuthority source = principal.Get("source", Authority.sourceAuthority.windowsOrActiveDirectory);
		Authority.principalType type = principal.Get("type", Authority.principalType.user);
		string extId = principal.Get<string>("externalId");
		string externalSystemId = principal.Get<string>("externalSystemId");
		// Example: source windowsOrActiveDirectory, type user and externalId o'x give "source eq
		// 'windowsOrActiveDirectory' and type eq 'user' and externalId eq 'o''x'".
		string filter = "source" + " eq '" + source.ToString() + "' and " + "type" + " eq '" + type.ToString() + "' and " + "externalId" + " eq '" + EscapeFilterValue(extId) + "'";
		if (!string.IsNullOrEmpty(externalSystemId))
		{
			// A stored principal with no externalSystemId also matches, so it still conflicts with
			// one that names a system.
			filter = filter + " and (" + "externalSystemId" + " eq '" + EscapeFilterValue(externalSystemId) + "' or " + "externalSystemId" + " eq null)";
		}
		if (!string.IsNullOrEmpty(id))
		{
			filter = filter + " and " + "id" + " ne '" + EscapeFilterValue(id) + "'";
		}
		QueryOption[] queryOptions = new QueryOption[1] { new FilterOption(filter) };
		GraphObject duplicateEntity = await requestService.SearchFirstAsync(GraphPath.Principals, null, queryOptions, ExecutionFlow.Internal);
		// Any single match is enough to reject the request.
		if (duplicateEntity != null)
		{
			throw new ConflictException(string.Format(Errors.Authority_AdminAlreadyExists, duplicateEntity.GetObjectName()));
		}
	}

	private static string EscapeFilterValue(string value)
	{
		// Doubles single quotes to form a valid OData string literal. Null stays null, and
		// concatenating it into the filter yields an empty literal.
		return value?.Replace("'", "''");
	}

	private bool IsAdminPrincipalRequest(Request request)
	{
		// Compares the entity type references obtained from the schema.
		return request.EntityType == principalEntityType;
	}

	private async Task<string> GetRoleAsync(CreateRequest request, GraphObject principal)
	{
		string roleName = null;
		// Creation under the admins path forces GlobalAdmin, whatever assignedRole says.
		if (request.Path.ToString(true).StartsWith(GraphPath.Admins, StringComparison.OrdinalIgnoreCase))
		{
			roleName = "GlobalAdmin";
		}
		else
		{
			// A null or any other role value leaves roleName null, and no role is linked.
			switch ((request.GetPolicyData(base.Id) as GraphObject).Get("assignedRole"))
			{
			case Authority.principalRole.GlobalAdmin:
				roleName = "GlobalAdmin";
				break;
			case Authority.principalRole.GlobalReader:
				roleName = "GlobalReader";
				break;
			}
		}
		if (string.IsNullOrEmpty(roleName))
		{
			return null;
		}
		// The role is found by its claim matching the role name, and its object path is used as
		// the link target.
		GraphObject role = await requestService.SearchFirstAsync(GraphPath.Roles, new string[1] { "objectPath" }, new QueryOption[1] { new FilterOption("claim eq '" + roleName + "'") });
		return role?.GetObjectPath();
	}

	private async Task<PrincipalLookupResult> LookupPrincipalAsync(string name, Authority.principalType type, Authority.sourceAuthority source)
	{
		switch (type)
		{
		case Authority.principalType.group:
		{
			// Only azureAD goes to the Azure lookup; every other source uses the Windows lookup.
			if (source == Authority.sourceAuthority.azureAD)
			{
				return await lookupService.LookupAzureGroupAsync(name);
			}
			PrincipalLookupResult result = await lookupService.LookupWindowsGroupAsync(name);
			// Built-in Windows groups are refused; Azure groups are not checked for this.
			if (result.Builtin)
			{
				logger.Warn("Builtin SID: " + result.Id + " Object: " + result.Name);
				throw new BuiltinGroupException();
			}
			return result;
		}
		case Authority.principalType.user:
		{
			return (source != Authority.sourceAuthority.azureAD) ? (await lookupService.LookupWindowsUserAsync(name)) : (await lookupService.LookupAzureUserAsync(name));
		}
		default:
			// Principal types other than group and user are rejected.
			throw new NotImplementedStatusException();
		}
	}
}
