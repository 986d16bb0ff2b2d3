/*
 * Lets the alert actions "dismiss" and "dismissAll" take effect by changing alert status through
 * the request service before the action runs, and hides the dismiss toolbar entry afterwards for
 * alerts that cannot be dismissed. Both hooks first check the request's entity type against the
 * alert type set collected in the constructor. When a dismiss is performed, the request is stamped
 * with this policy's Id as its handler. A request that does not qualify is left untouched.
 */
using log4net;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using static Cyverex.ServiceManager.Schema.Contracts.Constants.ShortTerms;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using System.Runtime;
using System.Text.Json.Serialization;

namespace Cyverex.ServiceManager.Alerting
{
    internal sealed class AlertActionsPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Compared by reference with the collection's entity type in "dismissAll" to decide
        /// whether an object type clause is needed.
        /// </summary>
        private readonly IEdmEntityType baseAlertType;
        /// <summary>
        /// The alert type hierarchy that the schema returns for the base alert type; only requests
        /// on these types are handled.
        /// </summary>
        private readonly HashSet<IEdmEntityType> types = new HashSet<IEdmEntityType>();
        private readonly Provider.Contracts.IRequestService requestService;

        public AlertActionsPolicy(ILog logger, ISchema schema, Provider.Contracts.IRequestService requestService) : base(logger, PolicyType.Integrated, BuiltinPolicyId.AlertActions)
        {
            baseAlertType = schema.GetEntityType("cyverex.graph.alert");
            types.UnionWith(schema.GetTypeHierarchy(baseAlertType, true).OfType<IEdmEntityType>());
            this.requestService = requestService;
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            if (types.Contains(request.EntityType))
            {
                // A single dismiss succeeds only for an alert that is still new and marked
                // dismissable. Otherwise nothing is written and no handler id is set.
                if (request.Action == "dismiss")
                {
                    // Only the status and dismissable properties are requested, which is enough
                    // for the check below; a missing alert yields null.
                    var alert = await requestService.TryGetAsync<alert>(GraphPath.Build(GraphPath.Alerts, request.Path.LastKey), new[] {
                        Schema.Contracts.Constants.AlertProps.Status, Schema.Contracts.Constants.AlertProps.Dismissable });
                    if (alert != null && alert.status == alertStatus.@new && alert.dismissable)
                    {
                        // Only the status property is set, so the update sends just that value.
                        var newAlert = new alert
                        {
                            status = alertStatus.dismissed
                        };
                        await requestService.UpdateAsync(GraphPath.Build(GraphPath.Alerts, request.Path.LastKey), newAlert);
                        request.SetHandlerId(Id);
                    }
                }
                else if (request.Action == "dismissAll")
                {
                    IEnumerable<string> alertTypes = request.GetParameter<IEnumerable<string>>("alertTypes");
                    IEnumerable<string> excludedTypes = request.GetParameter<IEnumerable<string>>("excludedAlertTypes");
                    var hiddenOnly = request.GetParameter<bool>("hiddenOnly");
                    // Base condition: every dismiss-all touches only alerts that are new and
                    // dismissable. Later clauses are appended with "and".
                    var filter = $"{nameof(alert.status)} eq '{alertStatus.@new}' and {nameof(alert.dismissable)} eq true";

                    // Excluded types become a negated "or" of category matches. For example,
                    // excluded ["A"] and requested ["A","B"] give "... and not (categories match
                    // A) and (categories match B)". If every requested type is excluded, the list
                    // becomes empty and no inclusion clause is added.
                    if (excludedTypes != null && excludedTypes.Any())
                    {
                        var excludeFilter = string.Join(" or ", excludedTypes.Select(a => $"{Schema.Contracts.Constants.PropName.Categories}/any(i:i/name eq '{Schema.Contracts.Constants.Categories.AlertType.Name}' and i/value eq '{EscapeStringLiteral(a)}')"));
                        filter += " and not (" + excludeFilter + ")";

                        if (alertTypes != null && alertTypes.Any())
                        {
                            // Filtered lazily with a case-insensitive comparison; it is evaluated
                            // when Any and Select run below.
                            alertTypes = alertTypes.Where(a => !excludedTypes.Contains(a, StringComparer.OrdinalIgnoreCase));
                        }
                    }

                    if (alertTypes != null && alertTypes.Any())
                    {
                        var typeFilter = string.Join(" or ", alertTypes.Select(a => $"{Schema.Contracts.Constants.PropName.Categories}/any(i:i/name eq '{Schema.Contracts.Constants.Categories.AlertType.Name}' and i/value eq '{EscapeStringLiteral(a)}')"));
                        filter += " and (" + typeFilter + ")";
                    }

                    if (hiddenOnly)
                    {
                        filter += $" and {nameof(alert.autoHide)} eq true";
                    }

                    // Drops the action segment, leaving the collection the action was invoked on.
                    var path = request.Path.RemoveLastSegment();

                    if (path.EntityType != baseAlertType)
                    {
                        // A derived alert collection narrows the update to objects of that exact
                        // type name.
                        filter = $"{filter} and {Schema.Contracts.Constants.PropName.ObjectType} eq '{path.EntityType}'";
                    }

                    var newStatus = new GraphObject();
                    newStatus.Set(nameof(alert.status), alertStatus.dismissed, false);
                    var parameters = new Dictionary<string, object>
                    {
                        {"object", newStatus },
                        {"preCondition", filter }
                    };

                    // One server-side action updates every alert matching the precondition,
                    // instead of reading and updating alerts one by one.
                    await requestService.ExecuteActionAsync(GraphPath.Build(path.ToString(true), "cyverex.graph.updateWithPreCondition"), parameters);
                    request.SetHandlerId(Id);
                }
            }
        }

        public override async Task PostExecuteAsync(ActionRequest request)
        {
            // Runs only for single-target annotation requests on alert types. The response it
            // edits already exists at this point.
            if (!request.IsMultiTarget && request.Action == "effectiveActionAnnotations" && types.Contains(request.EntityType))
            {
                var id = request.Path.LastKey;
                if (!string.IsNullOrEmpty(id))
                {
                    var alert = await requestService.TryGetAsync<alert>(GraphPath.Build(GraphPath.Alerts, id), new[] {
                        Schema.Contracts.Constants.AlertProps.Status, Schema.Contracts.Constants.AlertProps.Dismissable });
                    // Uses the same status and dismissable rule as "dismiss", so the toolbar entry
                    // is removed exactly when dismiss would do nothing.
                    if (alert == null || alert.status != alertStatus.@new || !alert.dismissable)
                    {
                        OverrideActionAnnotation(request);
                    }
                }
            }
        }

        /// <summary>
        /// Doubles single quotes for an OData string literal, e.g. O'Neil becomes O''Neil. A null
        /// value passes through as null.
        /// </summary>
        private static string EscapeStringLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        private static void OverrideActionAnnotation(ActionRequest request)
        {
            // Leaves the response unchanged when its result is not a collection of effective
            // annotations.
            if (!(request.GetResponse().Result is IEnumerable<effectiveAnnotation> annotations))
                return;
            var dismissAction = annotations.GetOperationAnnotation("cyverex.graph.dismiss");
            dismissAction?.Remove(ActionToolbarPosition);
        }
    }
}
