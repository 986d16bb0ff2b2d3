/*
 * OData routing convention that adds one GET pattern, a function bound to a keyed navigation item.
 * Every other request, and all controller selection, goes to the wrapped
 * AttributeRoutingConvention held in _nc.
 */
using Microsoft.AspNet.OData.Routing.Conventions;
using Microsoft.AspNet.OData.Routing;
using Microsoft.OData.Edm;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Linq;
using System;
using Microsoft.OData.UriParser;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

namespace Cyverex.Api.Graph.Routing
{
    internal sealed partial class CustomFunctionRoutingConvention : IODataRoutingConvention
    {
        private AttributeRoutingConvention _nc;
        public CustomFunctionRoutingConvention(string routeName, HttpConfiguration configuration)
        {
            _nc = new AttributeRoutingConvention(routeName, configuration);
        }

        public string SelectAction(ODataPath odataPath, HttpControllerContext controllerContext,
            ILookup<string, HttpActionDescriptor> actionMap)
        {
            // For this template the segments are 0 entity set, 1 key, 2 navigation, 3 key and 4
            // function. The action name is "Get", plus ResolveTypeName of segment 3's type, plus
            // the first operation's name, so "X" and "Run" give "GetXRun".
            if ((controllerContext.Request.Method == HttpMethod.Get) &&
                (odataPath.PathTemplate == "~/entityset/key/navigation/key/function"))
            {
                OperationSegment os = (OperationSegment)odataPath.Segments[4];
                var actionName = "Get" + ResolveTypeName(odataPath.Segments[3].EdmType)
                    + os.Operations.First().Name;
                if (actionMap.Contains(actionName))
                {
                    foreach (OperationSegmentParameter parameter in os.Parameters)
                    {
                        // Function parameters are copied into route data under their own names so
                        // action parameters can bind to them. This happens only when the action
                        // exists.
                        controllerContext.RouteData.Values[parameter.Name] = parameter.Value;
                    }

                    return actionName;
                }
            }

            // With no matching action, route data is left untouched and the attribute convention
            // decides.
            return _nc.SelectAction(odataPath, controllerContext, actionMap);
        }

        public string SelectController(ODataPath odataPath, HttpRequestMessage request)
        {
            return _nc.SelectController(odataPath, request);
        }
    }
}
