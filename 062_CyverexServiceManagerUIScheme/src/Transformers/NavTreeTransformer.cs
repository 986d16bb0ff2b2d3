/*
 * Prepares a navigation component for display by giving it fixed ids, a load action and its link
 * groups. Outside graph contexts, the groups come from a JSON tree embedded in the assembly. In
 * graph contexts, the root object is fetched. The annotations of each of its namespaces are
 * requested concurrently. Each namespace becomes a collapsible link, titled and ordered by those
 * annotations, and placed after a fixed dashboard link.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.Navigation;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Schemes;
using EnsureThat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
    class NavTreeTransformer : IUIComponentTransformer<Nav>
    {
        const string Configuration = nameof(Configuration);

        readonly IExternalRequestService requestService;
        /// <summary>
        /// Maps specific namespace names to icon names; a namespace missing from this map gets a
        /// null icon.
        /// </summary>
        readonly Dictionary<string, string> singletonIcons = new Dictionary<string, string>()
        {
            { "settings", "Settings" },{ "configuration", "DeveloperTools" }
        };

        public NavTreeTransformer(IExternalRequestService requestService)
        {
            EnsureArg.IsNotNull(requestService);

            this.requestService = requestService;
        }

        public async Task<Nav> Transform(Nav source, IUISchemeContext context, DynamicUIScheme dynamicUIScheme)
        {
            EnsureArg.IsNotNull(source, nameof(source));

            source.Id = "nav";

            source.ContextId = "ctx_nav";

            // The Url keeps its {0} placeholder as written, and a 200 response is handed to
            // ExtractNavLinksHandler, which reads the body's "value" property.
            source.LoadAction = new AjaxAction
            {
                Method = HttpMethod.Get,
                Url = "/v0/{0}/effectiveNavigationProperties",
                ResponseHandlers = new Dictionary<int, Handler>()
                {
                    { 200, new ExtractNavLinksHandler{ BodyProperty = "value" } }
                }
            };

            if (!context.IsGraph)
            {
                // Non-graph contexts make no remote calls; the embedded tree replaces any existing
                // groups.
                var navTree = typeof(NavTreeTransformer).Assembly.GetJson<NavLink[]>($"Resources.AdminNavTree.json");
                source.Groups = navTree;
            }
            else
            {
                // Get root object
                var rootObject = await requestService.GetAsync("root");
                var serviceRoot = rootObject.ToDerivedType<serviceRoot>();

                var dashboard = new NavLink() { DisplayName = "Dashboard", Name = "dashboard", Icon = "ViewDashboard", Url = "#/dashboard" };

                // All requests start before any is awaited, so they run together. If a request
                // faults, reading t.Result throws, so its continuation task faults too.
                var getDisplayNamesTasks = serviceRoot.namespaces.Select(n =>
                {
                    return requestService.ExecuteActionAsync(n.name.GetEffectiveAnnotationsPath())
                        .ContinueWith(t => (IEnumerable<effectiveAnnotation>)t.Result, TaskScheduler.Default);
                }).ToArray();

                // WhenAll throws if any task faulted; swallowing it lets namespaces whose requests
                // succeeded still get links, since each task is checked on its own below.
                try
                {
                    // Avoid unnecessary exceptions from being thrown
                    await Task.WhenAll(getDisplayNamesTasks);
                }
                catch
                {
                }

                var linksEnumerable = serviceRoot.namespaces.Zip(getDisplayNamesTasks, (n, d) =>
                {
                    // A failed request yields no annotations, so the display name falls back to
                    // ToDisplayName and the order stays null.
                    var annotations = d.IsFaulted ? null : d.Result;

                    var annotation = annotations?.FirstOrDefault();

                    var displayName = annotation?.Get<string>(ShortTerms.DisplayName);

                    var order = annotation?.GetTermIntValue(ShortTerms.NavigationObjectPosition);

                    // With form annotations, a namespace whose position is missing, 0 or negative
                    // is left out, and the null is filtered out just below.
                    if (context.UseFormAnnotations && (!order.HasValue || order <= 0))
                    {
                        // Do not return links backed by root object null annotations when using form specific annotations
                        return null;
                    }

                    var link = new NavLink()
                    {
                        Name = n.name,
                        DisplayName = displayName ?? n.name.ToDisplayName(),
                        MaxHierarchyLevel = 20,
                        CollapseByDefault = true,
                        Icon = singletonIcons.ContainsKey(n.name) ? singletonIcons[n.name] : null,
                    };

                    return Tuple.Create(link, order);
                }).Where((s) =>
                {
                    return s != null;
                }).OrderBy((o) =>
                {
                    // Nullable ints sort nulls first, and the sort is stable, so positions 3,
                    // null, 1 give the order null, 1, 3, and ties keep the namespace order.
                    return o.Item2;
                });


                // ToArray runs the lazy query once, producing a single unnamed group whose first
                // link is always the dashboard.
                source.Groups = new[] { new NavLink() { Links = new[] { dashboard }.Concat(linksEnumerable.Select(r => r.Item1)).ToArray() } };
            }

            return source;
        }
    }
}
