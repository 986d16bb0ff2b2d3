/*
 * Request policy that edits action results for role definitions and RBAC applications according to
 * whether PIM is enabled for the tenant addressed by the request path. PostExecuteAsync handles
 * two cases. One is the annotation action on unifiedRoleDefinition, where it removes the
 * navigation-position term from selected assignment targets in the returned annotation set. The
 * other is effectiveNavigationProperties on rbacApplication, where it changes the order of two
 * schedule-instance descriptors. Both edits are made in place on the response result, and results
 * of any other shape are left untouched.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Policies;

/// <summary>
/// Policy to implement annotations for Azure AD RBAC API
/// </summary>
internal sealed partial class RoleManagementAnnotationsPolicy(ITenantService tenantService,
        ILog logger, ISchema schema) :
    Cyverex.ServiceManager.Policy.Contracts.Policy(logger, PolicyType.Request, BuiltinPolicyId.RoleManagementAnnotations)
{
    /// <summary>
    /// Both types are compared to request.EntityType by reference.
    /// </summary>
    private readonly IEdmEntityType _unifiedRoleDefinitionType = schema.GetEntityType("microsoft.graph.unifiedRoleDefinition");
    private readonly IEdmEntityType _rbacApplicationType = schema.GetEntityType("microsoft.graph.rbacApplication");
    private readonly ITenantService _tenantService = tenantService;

    /// <summary>
    /// Provides custom annotations that are not directly exposed by the IGM.
    /// </summary>
    public override async Task PostExecuteAsync(ActionRequest request)
    {
        // Other actions on role definitions fall through to the else-if, which only matches
        // rbacApplication, so they are left alone.
        if (request.EntityType == _unifiedRoleDefinitionType &&
            request.IsAnnotationRequest())
        {
            var result = request.GetResponse().Result;

            // The result is edited in place, so only an enumerable of effectiveAnnotation can be
            // handled. Anything else returns before the PIM lookup, so no tenant call is made.
            if (result is not IEnumerable<effectiveAnnotation> annotations)
            {
                return;
            }

            // Targets are built as the full type name, a slash and the navigation property, e.g.
            // microsoft.graph.unifiedRoleDefinition/va_assignments.
            var typeName = _unifiedRoleDefinitionType.FullTypeName();
            var isPIMEnabled = await IsPIMEnabledAsync(request).ConfigureAwait(false);
            if (isPIMEnabled)
            {
                // if full pim is enabled remove the POSITION navigation property set in IGM for the assignments
                var roleDefinitionAnnotation = annotations.GetTargetAnnotation(typeName + "/va_assignments");
                // A target absent from the annotations yields null and is skipped.
                roleDefinitionAnnotation?.Remove(ShortTerms.NavigationPropertyPosition);
            }
            else
            {
                // if full PIM is not enabled, then remove the navigation property POSITION for eligible and active assignment instances
                var roleDefinitionAnnotation = annotations.GetTargetAnnotation(typeName + "/va_eligibleAssignments");
                roleDefinitionAnnotation?.Remove(ShortTerms.NavigationPropertyPosition);

                roleDefinitionAnnotation = annotations.GetTargetAnnotation(typeName + "/va_activeAssignments");
                roleDefinitionAnnotation?.Remove(ShortTerms.NavigationPropertyPosition);
            }

            return;
        }
        else if (request.EntityType == _rbacApplicationType &&
            request.Action.Equals("effectiveNavigationProperties", System.StringComparison.OrdinalIgnoreCase))
        {
            var result = request.GetResponse().Result;

            // Anything other than an enumerable of navigationDescriptor is returned unchanged,
            // again before the PIM lookup.
            if (result is not IEnumerable<navigationDescriptor> navProperties)
            {
                return;
            }

            var isPIMEnabled = await IsPIMEnabledAsync(request).ConfigureAwait(false);
            if (!isPIMEnabled)
            {
                foreach (var navigationProperty in navProperties
                    .Where(x => x.name.Equals("roleEligibilityScheduleInstances", System.StringComparison.InvariantCultureIgnoreCase) ||
                    x.name.Equals("roleAssignmentScheduleInstances", System.StringComparison.InvariantCultureIgnoreCase)))
                {
                    // Order zero is assigned to each matching descriptor; the two names are
                    // matched case-insensitively.
                    navigationProperty.navigationOrder = 0;
                }
            }
        }
    }

    /// <summary>
    /// PIM state of the tenant the request path addresses; a failed lookup counts as off.
    /// </summary>
    private Task<bool> IsPIMEnabledAsync(ActionRequest request)
    {
        // GetTenantId reads the tenant from the request path, so both branches query the tenant
        // the request addresses.
        return _tenantService.IsPIMEnabledAsync(request.Path.GetTenantId(), false);
    }
}
