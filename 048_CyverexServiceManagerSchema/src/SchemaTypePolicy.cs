/*
 * Adjusts reads of schema structured types and the searches that navigate from a type to its
 * properties or operations. For type searches and gets that select displayName, it also selects
 * fullName, and after a get it fills the display name from the annotations cache keyed by
 * fullName. Navigations from a type to its structural properties, navigation properties or
 * operations are answered here instead. The policy builds a filter covering the type's inheritance
 * chain, runs a separate search on the flat entity set, and records the items and itself as
 * handler.
 */
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema
{
    /// <summary>
    /// This policy handles all the features set on the type entity.
    /// </summary>
    internal sealed class SchemaTypePolicy : Policy.Contracts.Policy
    {
        private readonly ISchema schema;
        /// <summary>
        /// Entity types resolved once in the constructor and compared by reference in the request
        /// hooks.
        /// </summary>
        private readonly IEdmEntityType structuredTypeType;
        private readonly IEdmEntityType navigationPropertyType;
        private readonly IEdmEntityType structuralPropertyType;
        private readonly IEdmEntityType operationType;
        private readonly IRequestService requestService;
        private readonly IDisplayNameAnnotationsCache displayNameAnnotationsCache;

        public SchemaTypePolicy(ILog logger, ISchema schema, IDisplayNameAnnotationsCache displayNameAnnotationsCache,
            IRequestService requestService)
            : base(logger, PolicyType.Precondition, BuiltinPolicyId.SchemaType)
        {
            this.schema = schema;
            this.displayNameAnnotationsCache = displayNameAnnotationsCache;
            this.requestService = requestService;

            // Create the types.
            structuredTypeType = schema.GetEntityType("cyverex.graph.structuredType");
            navigationPropertyType = schema.GetEntityType("cyverex.graph.navigationProperty");
            structuralPropertyType = schema.GetEntityType("cyverex.graph.structuralProperty");
            operationType = schema.GetEntityType("cyverex.graph.schemaOperation");
        }

        #region Overrides

        public override async Task PreSearchAsync(SearchRequest request)
        {
            if (IsTypeRequest(request))
            {
                // displayName is derived from fullName (see PostGetAsync), so fullName is added to
                // the selection whenever displayName is asked for.
                if (request.Attributes.IsSelected("displayName"))
                {
                    request.Attributes.AddSelected("fullName");
                }
            }
            else if (request is SearchNavigationRequest navRequest)
            {
                // Navigating to structural properties of a (possibly derived) structured type returns all of its
                // inherited properties as well.
                if (request.EntityType == navigationPropertyType || request.EntityType == structuralPropertyType)
                {
                    // The navigation property name chooses the entity set searched later. Either
                    // name is accepted for either property entity type, and any other name leaves
                    // the request alone.
                    bool structural = string.Equals(navRequest.PropertyName, "structuralProperties",
                        System.StringComparison.OrdinalIgnoreCase);
                    bool navigational = string.Equals(navRequest.PropertyName, "navigationProperties",
                        System.StringComparison.OrdinalIgnoreCase);

                    if (structural || navigational)
                    {
                        // Dropping the navigation segment leaves the type's own path. Its
                        // transitive base types are looked up by id only, and its own key is
                        // appended, so the id list is never empty and the filter always has at
                        // least one term.
                        var typePath = request.Path.RemoveLastSegment();

                        // Collect the transitive ids of the current type.
                        var typeIds = (await requestService.SearchAllAsync(GraphPath.Build(typePath.ToString(true), "transitiveBaseTypes"),
                            flow: ExecutionFlow.Immediate, attributes: new string[] { "id" }))
                            .Select(a => a.GetId()).ToList();

                        // Also add the last key of the current type path.
                        typeIds.Add(typePath.LastKey);

                        // Build a filter on the transitive ids of the current type.
                        string typeIdFilter = string.Join(" or ", typeIds.Select(a => $"declaringTypeId eq '{a}'"));

                        // The client's filter is combined in parentheses because OData "and" binds
                        // tighter than "or". With ids A and B and filter name eq 'x', the result
                        // is (declaringTypeId eq 'A' or declaringTypeId eq 'B') and (name eq 'x').
                        if (request.QueryOptions.Filter != null)
                        {
                            typeIdFilter = $"({typeIdFilter}) and ({request.QueryOptions.Filter})";
                        }

                        // All other query options are kept, while the original filter option is
                        // dropped, so only the combined filter is sent.
                        var queryOptions = request.QueryOptions.Build().Where(a => a is not FilterOption).ToList();
                        queryOptions.Add(new FilterOption(typeIdFilter));

                        // structuralProperties searches the structural property set; the other
                        // accepted name searches the navigation property set. The found items
                        // become the request's result, with this policy as its handler.
                        string entitySet = structural ? GraphPath.StructuralProperties : GraphPath.NavigationProperties;
                        var response = await requestService.SearchAsync(entitySet, options: queryOptions, flow: ExecutionFlow.Immediate);
                        request.SetResult(response.Items);
                        request.SetHandlerId(Id);
                    }
                }

                // Navigating to operations of a (possibly derived) structured type returns operations
                // on that type and also the operations on the collection of that type.
                if (request.EntityType == operationType)
                {
                    if (string.Equals(navRequest.PropertyName,
                        "operations",
                        System.StringComparison.OrdinalIgnoreCase))
                    {
                        var typePath = request.Path.RemoveLastSegment();

                        // The type's fullName is read and resolved in the schema. Each name from
                        // its base hierarchy is also paired with its collection form, so names X
                        // and Y give bindingType eq 'X' or bindingType eq 'Y' or bindingType eq
                        // 'Collection(X)' or bindingType eq 'Collection(Y)'.
                        string fullName = await requestService.GetPropertyAsync<string>(typePath.ToString(true), "fullName", flow: ExecutionFlow.Immediate);
                        var baseNames = schema.GetStructuredType(fullName).GetBaseHierarchy().Select(a => a.FullTypeName());
                        var concreteNames = baseNames.Concat(baseNames.Select(a => "Collection(" + a + ")"));

                        string typeFilter = string.Join(" or ", concreteNames.Select(a => $"bindingType eq '{a}'"));

                        // Same parenthesised combination with the client's filter as for
                        // properties, for the same precedence reason.
                        if (request.QueryOptions.Filter != null)
                        {
                            typeFilter = $"({typeFilter}) and ({request.QueryOptions.Filter})";
                        }

                        var queryOptions = request.QueryOptions.Build().Where(a => a is not FilterOption).ToList();
                        queryOptions.Add(new FilterOption(typeFilter));

                        // Searches the flat operations set with the rebuilt options, then records
                        // items and handler as for properties.
                        var response = await requestService.SearchAsync(GraphPath.Operations, options: queryOptions, flow: ExecutionFlow.Immediate);
                        request.SetResult(response.Items);
                        request.SetHandlerId(Id);
                    }
                }
            }
        }

        /// <summary>
        /// Only structured type gets are touched. fullName is added because PostGetAsync reads it
        /// from the returned item to compute the display name.
        /// </summary>
        public override Task PreGetAsync(GetObjectRequest request)
        {
            if (!IsTypeRequest(request)) return Task.CompletedTask;

            if (request.Attributes.IsSelected("displayName"))
            {
                request.Attributes.AddSelected("fullName");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs after the get. The response is cast to EntityRequestResponse, and if the item has
        /// no fullName value, nothing is set.
        /// </summary>
        public override Task PostGetAsync(GetObjectRequest request)
        {
            if (!IsTypeRequest(request)) return Task.CompletedTask;

            var item = ((EntityRequestResponse)request.GetResponse()).Item;
            string fullName = item.Get<string>("fullName");
            if (fullName == null) return Task.CompletedTask;

            // The display name is filled only when IsOriginallySelectedOrDefault reports
            // displayName as requested. It is written onto the returned item using the fullName
            // read above.
            if (request.Attributes.IsOriginallySelectedOrDefault("displayName"))
            {
                // Set the DisplayName.
                displayNameAnnotationsCache.SetDisplayNameByType(item, fullName);
            }

            return Task.CompletedTask;
        }

        #endregion

        /// <summary>
        /// Reference comparison with the structured type entity type resolved in the constructor.
        /// </summary>
        private bool IsTypeRequest(Request request)
        {
            return request.EntityType == structuredTypeType;
        }
    }
}
