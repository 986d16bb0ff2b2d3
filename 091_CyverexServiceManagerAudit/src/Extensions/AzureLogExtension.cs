/*
 * Maps Azure AD audit object type names onto Microsoft Graph type names. It also pulls the extra
 * details of a native Azure log event out as name/value pairs, taking them from one of two
 * possible shapes.
 */
using System;
using System.Linq;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using MoreLinq;

namespace Cyverex.ServiceManager.Audit.Extensions;

static class AzureLogExtension
{
    static internal string AzureTypeToGraph(this string azureObjType,
        string displayName = default, string activityName = default)
    {
        // A null or empty type gives null, so callers must allow for no Graph type at all.
        if (string.IsNullOrEmpty(azureObjType))
            return default;

        if (azureObjType.Is(AzureAuditConstants.Group))
            return "microsoft.graph.group";

        if (azureObjType.Is(AzureAuditConstants.User))
            return "microsoft.graph.user";

        if (azureObjType.Is(AzureAuditConstants.ServicePrincipal))
            return "microsoft.graph.servicePrincipal";

        if (azureObjType.Is(AzureAuditConstants.Device))
            return "microsoft.graph.device";

        if (azureObjType.Is(AzureAuditConstants.Application))
            return "microsoft.graph.application";

        // A policy becomes a named location when its display name matches the known networks list
        // or its activity name contains "named location" in any casing. For example, an activity
        // called "Update named location" maps to namedLocation, and any other policy maps to a
        // conditional access policy.
        if (azureObjType.Is(AzureAuditConstants.Policy))
            return displayName.Is(AzureAuditConstants.KnownNetworksList) || activityName?
                .Contains("named location", StringComparison.OrdinalIgnoreCase) == true
                ? "microsoft.graph.namedLocation"
                : "microsoft.graph.conditionalAccessPolicy";

        if (azureObjType.Is(AzureAuditConstants.Role))
            return "microsoft.graph.directoryRole";

        if (azureObjType.Is(AzureAuditConstants.RoleDefinition))
            return "microsoft.graph.unifiedRoleDefinition";

        if (azureObjType.Is(AzureAuditConstants.RoleAssignment))
            return "microsoft.graph.unifiedRoleAssignment";

        if (azureObjType.Is(AzureAuditConstants.AdministrativeUnit))
            return "microsoft.graph.administrativeUnit";

        if (azureObjType.Is(AzureAuditConstants.Directory))
            return "microsoft.graph.msGraphTenant";

        // Types not listed here pass through unchanged rather than being dropped.
        return azureObjType;
    }

    internal static keyValuePair[] GetAdditionalDetails(this GraphObject nativeEvent)
    {
        var logDetails = nativeEvent.GetAsGraphCollection("AdditionalDetails");

        keyValuePair[] details = null;

        // The AdditionalDetails collection of Key/Value items is preferred. When it is missing or
        // empty, the code falls back to the SequenceAdditionalDetails object.
        if (logDetails != null && logDetails.Any())
        {
            details = logDetails.Select(item => new keyValuePair
            {
                name = item.Get<string>("Key", null),
                value = item.Get<string>("Value", null)
            }).ToArray();
        }
        else
        {
            var sequenceDetails = nativeEvent.Get("SequenceAdditionalDetails") as GraphObject;

            if (sequenceDetails != null)
            {
                // Each property of the object becomes a pair, and a value that is not a string
                // becomes null through the as cast.
                details = sequenceDetails.Properties.Select(item => new keyValuePair
                {
                    name = item.Key,
                    value = item.Value as string
                }).ToArray();
            }
        }

        // The result is null, not an empty array, when neither source has details.
        return details;
    }
}
