/*
 * Translates between Azure Resource Manager role objects and the service manager's entity models,
 * in both directions. ConvertAzureEntityAsync sends role assignments and role definitions to async
 * builders, which resolve principals through the principal service and role definitions through an
 * Azure client. ConvertEntityAsync turns a graph object back into a native role assignment.
 * EncodeId and DecodeId map long resource paths to a Base64 token and back, so an entity id can be
 * turned back into its native id. Role definition links are cached per tenant and definition id in
 * a concurrent dictionary kept for the converter's lifetime.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.Azure;
using Cyverex.ServiceManager.Office365.Azure;
using System.Collections.Concurrent;
using System.Text;

namespace Cyverex.ServiceManager.Office365.Policies;

internal sealed class AzureEntityConverter : IAzureEntityConverter
{
    public AzureEntityConverter(
        IAzurePrincipalService principalService,
        IAzureClientFactory azureClientFactory
    )
    {
        this.azureClientFactory = azureClientFactory;
        this.principalService = principalService;
    }

    public async Task<entity> ConvertAzureEntityAsync(string tenantId, AzureEntity azureEntity)
    {
        // Only these two subtypes are converted; any other AzureEntity, or a null one, falls
        // through to null.
        if (azureEntity is AzureRoleAssignment roleAssignment)
            return await ConvertNativeRoleAsync(tenantId, roleAssignment);
        else if (azureEntity is AzureRoleDefinition roleDefinition)
            return await ConvertNativeRoleDefAsync(tenantId, roleDefinition);

        return null;
    }

    public Task<T> ConvertEntityAsync<T>(string tenantId, GraphObject entity)
        where T : AzureEntity, new()
    {
        // Any T other than AzureRoleAssignment yields a completed task holding null. The cast goes
        // through AzureEntity because a concrete type cannot be cast straight to the generic T.
        if (typeof(T) == typeof(AzureRoleAssignment))
            return Task.FromResult((T)(AzureEntity)ConvertRoleAssignment(entity));

        return Task.FromResult<T>(null);
    }

    public string EncodeId(string nativeId)
    {
        if (string.IsNullOrEmpty(nativeId))
            return nativeId;

        // Shortens known prefixes to markers before encoding, for example
        // "/subscriptions/abc/providers/Microsoft.Authorization/roleAssignments/xyz" becomes
        // "{-s-}/abc/providers/Microsoft.Authorization/roleAssignments/xyz".
        if (nativeId.StartsWith("/subscriptions/", StringComparison.OrdinalIgnoreCase))
            nativeId = "{-s-}/" + nativeId["/subscriptions/".Length..];
        else if (
            nativeId.StartsWith(
                "/providers/Microsoft.Management/managementGroups/",
                StringComparison.OrdinalIgnoreCase
            )
        )
            nativeId = "{-g-}/" + nativeId["/providers/Microsoft.Management/managementGroups/".Length..];

        // This must run before the broader "/providers/Microsoft." replacement below, which would
        // otherwise consume this path and leave no {-p-} marker; the example above becomes
        // "{-s-}/abc/{-p-}/xyz".
        nativeId = nativeId.Replace(
            "/providers/Microsoft.Authorization/roleAssignments/",
            "/{-p-}/"
        );
        nativeId = nativeId.Replace(
            "/providers/Microsoft.",
            "/{-m-}",
            StringComparison.OrdinalIgnoreCase
        );
        // The marker text is Base64 encoded, so the returned id is never the readable path, even
        // when no prefix matched.
        nativeId = Convert.ToBase64String(Encoding.UTF8.GetBytes(nativeId));
        return nativeId;
    }

    public string DecodeId(string encodedId)
    {
        if (string.IsNullOrEmpty(encodedId))
            return encodedId;

        // recognize if it is not encoded at all
        if (Guid.TryParse(encodedId, out _))
            return encodedId;

        // Input that is neither a GUID nor valid Base64 makes FromBase64String throw a
        // FormatException. Prefixes matched case-insensitively when encoding come back in the
        // canonical casing written here, not the casing of the input.
        var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encodedId));
        decoded = decoded.Replace("/{-m-}", "/providers/Microsoft.");
        decoded = decoded.Replace(
            "/{-p-}/",
            "/providers/Microsoft.Authorization/roleAssignments/"
        );
        if (decoded.StartsWith("{-s-}/"))
            decoded = "/subscriptions/" + decoded["{-s-}/".Length..];
        else if (decoded.StartsWith("{-g-}/", StringComparison.OrdinalIgnoreCase))
            decoded =
                "/providers/Microsoft.Management/managementGroups/" + decoded["{-g-}/".Length..];
        return decoded;
    }

    async Task<azureRoleAssignment> ConvertNativeRoleAsync(
        string tenantId,
        AzureRoleAssignment assignment
    )
    {
        // The principal and the role definition link are dereferenced below, so both lookups must
        // return non-null values.
        var principal = await principalService.LookupAsync(
            tenantId,
            assignment.properties.principalId,
            assignment.properties.principalType
        );
        // Goes through the per-tenant cache, so many assignments sharing a role cause one client
        // call per definition.
        var roleDef = await GetRoleDefintionAsync(
            tenantId,
            assignment.properties.roleDefinitionId
        );
        // id holds the encoded form and nativeId the raw path; ConvertRoleAssignment prefers
        // nativeId and only decodes id when it is missing. objectName falls back to the principal
        // id when the principal has no name.
        var result = new azureRoleAssignment
        {
            id = EncodeId(assignment.id),
            nativeId = assignment.id,
            objectType = "cyverex.azureRM.azureRoleAssignment",
            objectName =
                "Principal: "
                + (principal.objectName ?? principal.id)
                + " | Role: "
                + roleDef.objectName,
            name = assignment.name,
            scope = assignment.properties.scope,
            description = assignment.properties.description,
            roleDefinition = roleDef,
            roleName = roleDef.objectName,
            principal = principal,
            condition = assignment.properties.condition,
            conditionVersion = assignment.properties.conditionVersion,
            createdOn = assignment.properties.createdOn,
            updatedOn = assignment.properties.updatedOn,
            createdBy = await principalService.LookupAsync(
                tenantId,
                assignment.properties.createdBy
            ),
            updatedBy = await principalService.LookupAsync(
                tenantId,
                assignment.properties.updatedBy
            ),
            delegatedManagedIdentityResourceId = assignment.properties.delegatedManagedIdentityResourceId,
        };

        return result;
    }

    async Task<azureRoleDefinition> ConvertNativeRoleDefAsync(
        string tenantId,
        AzureRoleDefinition role
    )
    {
        // The id encodes only the definition name, not the full resource path. A null permissions
        // list stays null rather than becoming empty.
        return new azureRoleDefinition
        {
            id = EncodeId(role.name),
            objectType = "cyverex.azureRM.azureRoleDefinition",
            objectName = role.properties.roleName,
            roleName = role.properties.roleName,
            type = role.properties.type,
            description = role.properties.description,
            assignableScopes = role.properties.assignableScopes,
            permissions = role.properties.permissions?.Select(p =>
                    new azurePermission
                    {
                        actions = p.actions,
                        dataActions = p.dataActions,
                        notActions = p.notActions,
                        notDataActions = p.notDataActions,
                    }
                )
                .ToArray(),
            createdOn = role.properties.createdOn,
            updatedOn = role.properties.updatedOn,
            createdBy = await principalService.LookupAsync(
                tenantId,
                role.properties.createdBy
            ),
            updatedBy = await principalService.LookupAsync(
                tenantId,
                role.properties.updatedBy
            ),
        };
    }

    /// <summary>
    /// Reverses ConvertNativeRoleAsync, reading fields from the graph object. The principal is
    /// dereferenced without a check, so the graph object must carry one, while a missing role
    /// definition just leaves roleDefinitionId null.
    /// </summary>
    AzureRoleAssignment ConvertRoleAssignment(GraphObject roleAssignment)
    {
        var principal = roleAssignment.Get("principal") as GraphObject;
        var roleDef = roleAssignment.Get("roleDefinition") as GraphObject;
        string roleDefId = null;
        // Rebuilds the native definition path from the linked definition's id, for example id "r1"
        // gives "/providers/Microsoft.Authorization/roleDefinitions/r1".
        if (roleDef != null)
            roleDefId = "/providers/Microsoft.Authorization/roleDefinitions/" + roleDef.GetId();

        // A stored native id wins; otherwise the entity id is decoded, which passes a plain GUID
        // through unchanged.
        var nativeId = roleAssignment.Get<string>("nativeId");
        return new AzureRoleAssignment
        {
            id = nativeId ?? DecodeId(roleAssignment.GetId()),
            name = roleAssignment.GetName(),
            properties = new AzureRoleAssignment.Properties
            {
                scope = roleAssignment.Get<string>("scope"),
                description = roleAssignment.Get<string>("description"),
                roleDefinitionId = roleDefId,
                principalId = principal.GetId(),
                principalType = principal.Get<string>("principalType"),
                condition = roleAssignment.Get<string>("condition"),
                conditionVersion = roleAssignment.Get<string>("conditionVersion"),
                createdOn = roleAssignment.Get<DateTime?>("createdOn"),
                updatedOn = roleAssignment.Get<DateTime?>("updatedOn"),
                createdBy = (roleAssignment.Get("createdBy") as GraphObject)?.GetId(),
                updatedBy = (roleAssignment.Get("updatedBy") as GraphObject)?.GetId(),
                delegatedManagedIdentityResourceId = roleAssignment.Get<string>(
                    "delegatedManagedIdentityResourceId"
                ),
            },
        };
    }

    async Task<softLink> GetRoleDefintionAsync(string tenantId, string defId)
    {
        // get it just once to avoid method calls (for speed)
        var key = tenantId + "_" + defId;
        // The key joins tenant and definition id, for example
        // "t1_/providers/Microsoft.Authorization/roleDefinitions/r1", so the same definition is
        // cached separately per tenant.
        if (roles.TryGetValue(key, out var role))
            return role;

        var def = await (
            await azureClientFactory.GetClientAsync(tenantId)
        ).GetRoleDefinitionAsync(defId);
        // objectPath joins tenant graph root, tenant id, "azureRoleDefinitions" and the definition
        // name with slashes.
        role = new softLink
        {
            id = def.name,
            linkType = "cyverex.azureRM.azureRoleDefinition",
            objectName = def.properties.roleName,
            objectPath = string.Join(
                "/",
                GraphPath.MsGraphTenants,
                tenantId,
                "azureRoleDefinitions",
                def.name
            ),
        };
        // Two callers can miss the cache at once and both fetch; GetOrAdd keeps whichever link was
        // stored first, so every caller gets the same instance.
        return roles.GetOrAdd(key, role);
    }

    readonly IAzureClientFactory azureClientFactory;
    readonly IAzurePrincipalService principalService;

    /// <summary>
    /// Entries are never removed, so a definition changed in Azure keeps its cached name for the
    /// converter's lifetime.
    /// </summary>
    readonly ConcurrentDictionary<string, softLink> roles = new();
}
