/*
 * Adjusts the results of the "effectiveNavigationProperties" action (name matched
 * case-insensitively). For navigator targets it removes the versionHistory entry. For paths whose
 * first literal is "history", on types outside the built-in history types, it replaces the result
 * with the navigation properties the history service reports. Each of these gets a display name
 * from annotations. Admin-portal clients receive ordering taken from annotations, while other
 * clients receive sequential positions. A null, empty or differently typed result is passed
 * through unchanged.
 */
using log4net;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Backup.Contracts;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Linq;
using static Cyverex.ServiceManager.Provider.Contracts.Extensions.RequestExtension;
using static Cyverex.ServiceManager.Schema.Contracts.Extensions.EffectiveAnnotationExtentions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup.Policies
{
    internal sealed class HistoryNavigationPolicy : Policy.Contracts.Policy
    {
        private readonly ISchema schema;
        private readonly IHistoryService historyService;
        /// <summary>
        /// Entity types that are history data themselves; for these the history navigation list is
        /// never substituted.
        /// </summary>
        private readonly IEdmEntityType[] nativeHistoryTypes;
        private readonly IAnnotationService annotationService;

        public HistoryNavigationPolicy(ILog logger, ISchema schema, IHistoryService historyService, IAnnotationService annotationService)
            : base(logger, PolicyType.PreProcess, BuiltinPolicyId.HistoryNavigation)
        {
            this.historyService = historyService;
            this.annotationService = annotationService;
            this.schema = schema;
            this.nativeHistoryTypes = new[]
            {
                schema.GetEntityType("cyverex.graph.historyRecord"),
                schema.GetEntityType("cyverex.graph.jobRecord"),
                schema.GetEntityType("cyverex.graph.auditLogEvent"),
                schema.GetEntityType("cyverex.graph.checkpoint"),
                schema.GetEntityType("cyverex.graph.partition"),
                schema.GetEntityType("cyverex.graph.creationHistoryItem"),
                schema.GetEntityType("cyverex.graph.actionRecord"),
                schema.GetEntityType("cyverex.graph.report"),
            };
        }

        public override async Task PostExecuteAsync(ActionRequest request)
        {
            if (!request.Action.Equals("effectiveNavigationProperties", System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (request.GetResponse().Result is not IEnumerable<navigationDescriptor> result || !result.Any())
            {
                return;
            }

            if (request.Path.TargetType == TargetType.Navigator)
            {
                // The name filter is exact and case-sensitive. Returning here means navigator
                // results never reach the history replacement below.
                request.SetResult(result.Where(item => !item.name.Equals("versionHistory")).ToArray());

                return;
            }

            if (!this.nativeHistoryTypes.Contains(request.EntityType) && request.Path.FirstLiteral == "history")
            {
                // Types without history keep the original descriptor list.
                if (!await historyService.HasHistoryAsync(request.EntityType))
                {
                    return;
                }

                var properties = await historyService.GetNavigationPropsAsync(request.EntityType);
                var isPortal = request.IsAdminPortalClient();
                var navigations = new List<navigationDescriptor>();

                // Each name from the history service is resolved to a navigation property of the
                // request's entity type, in the order the service returned them.
                foreach (var property in properties.Select(item => schema.GetNavigationProperty(request.EntityType, item)))
                {
                    var nav = new navigationDescriptor
                    {
                        name = property.Name
                    };

                    var annotation = annotationService.GetPropertyAnnotation(property,
                        ShortTerms.DisplayName,
                        ShortTerms.ExpandInNavigation,
                        ShortTerms.NavigationPropertyPosition);

                    // displayName stays null when no annotation is found.
                    nav.displayName = annotation?.Get<string>(ShortTerms.DisplayName);

                    if (isPortal)
                    {
                        // expandOrder defaults to 0 when the annotation or its term is missing.
                        nav.expandOrder = annotation?.GetTermIntValue(ShortTerms.ExpandInNavigation) ?? 0;

                        var navigationPropertyPositionValue = annotation?.GetTermIntValue(ShortTerms.NavigationPropertyPosition);
                        // A position of -1 counts as unset, so navigationOrder keeps its default
                        // value.
                        if (navigationPropertyPositionValue.HasValue && navigationPropertyPositionValue.Value != -1)
                        {
                            nav.navigationOrder = navigationPropertyPositionValue.Value;
                        }
                    }
                    else
                    {
                        // Positions follow arrival order, and expandOrder copies them. For
                        // example, the third property gets navigationOrder 3 and expandOrder 3.
                        nav.navigationOrder = navigations.Count() + 1;
                        nav.expandOrder = nav.navigationOrder;
                    }

                    navigations.Add(nav);
                }

                // The original descriptors are replaced entirely, not merged.
                request.SetResult(navigations);
            }
        }
    }
}
