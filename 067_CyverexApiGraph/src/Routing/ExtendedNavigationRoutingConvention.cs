/*
 * Extends OData's navigation routing so that GET requests on some deeper navigation paths can
 * reach actions by name. SelectController claims a request only when its path template is in a
 * fixed set, and then hands it to the base convention. SelectAction runs only when the base
 * convention finds no action for a GET request. It then builds an action name from the EDM
 * segments of the path and copies the key values into the route data.
 */
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Routing.Conventions;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Controllers;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

namespace Cyverex.Api.Graph.Routing {
	internal sealed class ExtendedNavigationRoutingConvention : NavigationRoutingConvention {
		/// <summary>
		/// Matched case-insensitively against ODataPath.PathTemplate. A path with any other
		/// template gets no controller from this convention.
		/// </summary>
		private static readonly HashSet<string> SupportedTemplates = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"~/entityset/key/navigation/cast",
			"~/entityset/key/navigation/key",
			"~/entityset/key/navigation/key/property",
			"~/entityset/key/navigation/key/cast/property"
		};

		/// <summary>
		/// When the base convention picks an action, or the request is not a GET, this override
		/// still returns null. A result comes only from the name-based lookups below.
		/// </summary>
		public override string SelectAction(ODataPath odataPath, HttpControllerContext controllerContext, ILookup<string, HttpActionDescriptor> actionMap) {
			if (base.SelectAction(odataPath, controllerContext, actionMap) == null && controllerContext.Request.Method == HttpMethod.Get) {
				if (odataPath.PathTemplate == "~/entityset/key/navigation/cast") {
					var castSegment = (odataPath.Segments[odataPath.Segments.Count - 1] as TypeSegment);
					var navPropSegment = (odataPath.Segments[odataPath.Segments.Count - 2] as NavigationPropertySegment);
					var navPropName = navPropSegment.NavigationProperty;
					var navTypeName = navPropName.DeclaringType as IEdmEntityType;
					if (navTypeName != null) {
						// For example, nav property Orders declared on Customer and cast to
						// SpecialOrder gives GetOrdersFromCustomerCastToSpecialOrder.
						var navActionName = "Get" + navPropName.Name + "From" + navTypeName.Name + "CastTo" + (castSegment.EdmType.AsElementType() as IEdmEntityType).Name;
						var actions = actionMap[navActionName];
						var keySegment = (KeySegment)odataPath.Segments[1];
						// With a composite key, only the first non-null key value is kept, as a
						// string. The route value is written before the action lookup, so it stays
						// set even when no action matches.
						controllerContext.RouteData.Values[ODataRouteConstants.Key] = keySegment.Keys.Select(w => w.Value?.ToString()).FirstOrDefault(w => w != null);
						if (actions == null) {
							return null;
						}
						return actions.FirstOrDefault()?.ActionName;
					}
				} else if (odataPath.PathTemplate == "~/entityset/key/navigation/key") {
					var httpMethod = controllerContext.Request.Method;
					var navPropSegment = (odataPath.Segments[odataPath.Segments.Count - 2] as NavigationPropertySegment);
					var navPropName = navPropSegment.NavigationProperty;
					var navTypeName = navPropName.DeclaringType as IEdmEntityType;
					if (navPropName.TargetMultiplicity() != EdmMultiplicity.Many && HttpMethod.Post == httpMethod) {
						return null;
					}
					if (navPropName.TargetMultiplicity() == EdmMultiplicity.Many) {
						if (HttpMethod.Put == httpMethod || "PATCH" == httpMethod.Method) {
							return null;
						}
					}
					if (odataPath.Segments.Last() is CountSegment && httpMethod != HttpMethod.Get) {
						return null;
					}
					if (navTypeName != null) {
						// For example, Orders on Customer gives GetOrdersFromCustomerEx. The key
						// of segment 1 goes to Key, and the key of segment 3, the navigation
						// target, goes to RelatedKey.
						var navActionName = "Get" + navPropName.Name + "From" + navTypeName.Name + "Ex";
						var actions = actionMap[navActionName];
						var keySegment = (KeySegment)odataPath.Segments[1];
						controllerContext.RouteData.Values[ODataRouteConstants.Key] = keySegment.Keys.Select(w => w.Value?.ToString()).FirstOrDefault(w => w != null);
						keySegment = (KeySegment)odataPath.Segments[3];
						controllerContext.RouteData.Values[ODataRouteConstants.RelatedKey] = keySegment.Keys.Select(w => w.Value?.ToString()).FirstOrDefault(w => w != null);
						if (actions == null) {
							return null;
						}
						return actions.FirstOrDefault()?.ActionName;
					}
				}
				// In both templates, segment 2 is the navigation property, segment 3 is the
				// related key and the last segment is the property.
				if (odataPath.PathTemplate == "~/entityset/key/navigation/key/property" || odataPath.PathTemplate == "~/entityset/key/navigation/key/cast/property") {
					var httpMethod = controllerContext.Request.Method;
					var navPropSegment = (odataPath.Segments[2] as NavigationPropertySegment);
					var navPropName = navPropSegment.NavigationProperty;
					var navTypeName = navPropName.DeclaringType as IEdmEntityType;
					if (odataPath.Segments.Last() is CountSegment && httpMethod != HttpMethod.Get) {
						return null;
					}
					var propSegment = odataPath.Segments.Last() as PropertySegment;
					if (navTypeName != null && propSegment != null) {
						// For example, property Total reached through Orders on Customer gives
						// GetTotalFromOrdersFromCustomer.
						var navActionName = "Get" + propSegment.Property.Name + "From" + navPropName.Name + "From" + navTypeName.Name;
						var actions = actionMap[navActionName];
						var keySegment = (KeySegment)odataPath.Segments[1];
						controllerContext.RouteData.Values[ODataRouteConstants.Key] = keySegment.Keys.Select(w => w.Value?.ToString()).FirstOrDefault(w => w != null);
						keySegment = (KeySegment)odataPath.Segments[3];
						controllerContext.RouteData.Values[ODataRouteConstants.RelatedKey] = keySegment.Keys.Select(w => w.Value?.ToString()).FirstOrDefault(w => w != null);
						if (actions == null) {
							return null;
						}
						// If the action map has no entries under the name, FirstOrDefault yields
						// null, so no action is selected.
						return actions.FirstOrDefault()?.ActionName;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Controller choice itself is left to the base convention. This override only limits which
		/// path templates get one.
		/// </summary>
		public override string SelectController(ODataPath odataPath, HttpRequestMessage request) {
			if (SupportedTemplates.Contains(odataPath.PathTemplate)) {
				return base.SelectController(odataPath, request);
			}
			return null;
		}
	}
}
