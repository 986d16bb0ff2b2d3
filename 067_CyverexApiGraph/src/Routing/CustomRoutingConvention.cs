/*
 * Extends the standard navigation routing convention with GET routing for navigation paths up to
 * three levels deep. Each handled template picks an action name and checks the controller's action
 * map for it. Only on a hit does it copy key values from the path into route data for parameter
 * binding. Otherwise, and for any other method or template, the base convention decides.
 * SelectController adds nothing to the base.
 */
using Microsoft.AspNet.OData.Routing.Conventions;
using Microsoft.AspNet.OData.Routing;
using Microsoft.OData.Edm;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using Microsoft.OData.UriParser;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;
using System.Linq;
using System;

namespace Cyverex.Api.Graph.Routing
{
    public class CustomRoutingConvention : NavigationRoutingConvention
    {
        public override string SelectController(ODataPath odataPath, HttpRequestMessage request)
        {
            return base.SelectController(odataPath, request);
        }
        public override string SelectAction(ODataPath odataPath, HttpControllerContext context,
            ILookup<string, HttpActionDescriptor> actionMap)
        {
            if (context.Request.Method == HttpMethod.Get)
            {
                // The action is "Get" plus the navigation property name as it appears in the
                // model, so a property named webQueries yields "GetwebQueries".
                if (odataPath.PathTemplate == "~/entityset/key/navigation" ||
                    odataPath.PathTemplate == "~/entityset/key/navigation/key")
                {
                    
                    // The template fixes each segment's kind, so segment 1 is the KeySegment and
                    // segment 2 the NavigationPropertySegment these casts expect.
                    NavigationPropertySegment navigationSegment = odataPath.Segments[2] as NavigationPropertySegment;
                    IEdmNavigationProperty navigationProperty = navigationSegment.NavigationProperty;
                    string actionName = "Get" + navigationProperty.Name;
                    if (actionMap.Contains(actionName))
                    {

                        // Set action parameters
                        KeySegment keyValuesSegment = odataPath.Segments[1] as KeySegment;
                        // Only the first key of a composite key is used. The entity key goes in as
                        // a string, while the navigation key below keeps its original type under
                        // "id".
                        context.RouteData.Values[ODataRouteConstants.Key] = keyValuesSegment.Keys.First().Value.ToString();

                        // More than three segments means the second template, which has a key on
                        // the navigation item.
                        if (odataPath.Segments.Count > 3) {

                            KeySegment navigationKeyValueSegment = odataPath.Segments[3] as KeySegment;
                            context.RouteData.Values["id"] = navigationKeyValueSegment.Keys.First().Value;
                        }
                        return actionName;
                    }
                } else if (odataPath.PathTemplate == "~/entityset/key/navigation/key/navigation") {
                    
                    // At two navigations deep, every such path maps to the single action "Get". It
                    // receives the entity key under ODataRouteConstants.Key and the first
                    // navigation item's key under RelatedKey. The second navigation's name plays
                    // no part in the action name.
                    NavigationPropertySegment navigationSegment = odataPath.Segments[4] as NavigationPropertySegment;
                    IEdmNavigationProperty navigationProperty = navigationSegment.NavigationProperty;
                    string actionName = "Get";
                    if (actionMap.Contains(actionName))
                    {
                        // Set action parameters
                        KeySegment keyValuesSegment = odataPath.Segments[1] as KeySegment;
                        context.RouteData.Values[ODataRouteConstants.Key] = keyValuesSegment.Keys.First().Value.ToString();

                        KeySegment navigationKeyValueSegment = odataPath.Segments[3] as KeySegment;
                        context.RouteData.Values[ODataRouteConstants.RelatedKey] = navigationKeyValueSegment.Keys.First().Value;
                        return actionName;
                    }
                }  else if (odataPath.PathTemplate == "~/entityset/key/navigation/key/navigation/key") {
                    // Adds the final navigation item's key as "relatedKey2", so Get receives three
                    // keys. For a(1)/b(2)/c(3) that is key "1" as a string, plus RelatedKey 2 and
                    // relatedKey2 3 in their key types.
                    NavigationPropertySegment navigationSegment = odataPath.Segments[4] as NavigationPropertySegment;
                    
                    
                    IEdmNavigationProperty navigationProperty = navigationSegment.NavigationProperty;
                    string actionName = "Get";
                    if (actionMap.Contains(actionName))
                    {
                        // Set action parameters
                        KeySegment keyValuesSegment = odataPath.Segments[1] as KeySegment;
                        context.RouteData.Values[ODataRouteConstants.Key] = keyValuesSegment.Keys.First().Value.ToString();

                        KeySegment navigationKeyValueSegment = odataPath.Segments[3] as KeySegment;
                        context.RouteData.Values[ODataRouteConstants.RelatedKey] = navigationKeyValueSegment.Keys.First().Value;

                         navigationKeyValueSegment = odataPath.Segments[5] as KeySegment;
                        context.RouteData.Values["relatedKey2"] = navigationKeyValueSegment.Keys.First().Value;
                        return actionName;
                    }
                }
            }

            // Non-GET requests, other templates and missing actions fall back here, with route
            // data unchanged.
            return base.SelectAction(odataPath, context, actionMap);
        }

    }
}
