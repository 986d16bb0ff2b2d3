/*
 * Runs filtering, ordering and paging from an IQueryOptions over in-memory sequences by turning
 * them into IQueryable and chaining LINQ operators. Graph objects get their filter through
 * FilterBinder against the schema model, plus a sort on one property name. Other class types get
 * their filter through the OData $apply machinery instead, and that path has no ordering step.
 * Both paths apply Skip before Take and treat zero as not set. The settings copy made in the
 * constructor is used only by the graph filter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;
using Microsoft.OData.UriParser;

using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Query.Binder;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Query
{
    public class QueryBinder : IQueryBinder
    {
        private readonly ODataQuerySettings odataSettings;
        private readonly ISchema schema;

        public QueryBinder(ODataQuerySettings odataSettings, ISchema schema)
        {
            // Copies the caller's settings field by field rather than keeping the passed instance,
            // and always forces null propagation on, because the bound filter runs over in-memory
            // objects where member access through a null reference throws. Settings not listed
            // here keep their defaults.
            this.odataSettings = new ODataQuerySettings
            {
                EnableConstantParameterization = odataSettings.EnableConstantParameterization,
                EnableCorrelatedSubqueryBuffering = odataSettings.EnableCorrelatedSubqueryBuffering,
                EnsureStableOrdering = odataSettings.EnsureStableOrdering,
                HandleNullPropagation = HandleNullPropagationOption.True,
                HandleReferenceNavigationPropertyExpandFilter = odataSettings.HandleReferenceNavigationPropertyExpandFilter,
                PageSize = odataSettings.PageSize,
            };

            this.schema = schema;
        }

        public IEnumerable<T> ApplyTo<T>(IEnumerable<T> entities, IQueryOptions queryOptions) where T : class
        {
            return ApplyClrFilter(queryOptions, entities.AsQueryable());
        }

        public IEnumerable<GraphObject> ApplyToGraph(IEnumerable<GraphObject> entities, IQueryOptions queryOptions)
        {
            var queryable = entities.AsQueryable();

            // Search (using custom application of OData filter)
            if (queryOptions.Filter != null)
            {
                var expression = FilterBinder.Bind(queryOptions.Filter.Clause, typeof(GraphObject), schema.Model, odataSettings);
                // OfType turns the filtered result back into IQueryable<GraphObject> for the
                // sorting and paging steps that follow.
                queryable = queryable.Where(expression, typeof(GraphObject)).OfType<GraphObject>();
            }

            // Sorting
            var order = queryOptions?.Order;
            if (order != null && order.Value != null)
            {
                // Only the first space-separated token is used as the property name, so "name
                // desc" gives "name". The direction comes from order.Direction, not from that
                // text, and only one sort key is applied.
                var prop = order.Value.Split(" ").First();

                queryable = order.Direction == OrderByDirection.Ascending
                    ? queryable.OrderBy(item => item.Get(prop))
                    : queryable.OrderByDescending(item => item.Get(prop));
            }

            // Paging
            if (queryOptions.Skip != default)
            {
                // Skip runs before Take, so Top counts items after the skipped ones: with Skip 10
                // and Top 5 the result holds items 11 to 15.
                queryable = queryable.Skip(queryOptions.Skip);
            }

            if (queryOptions.Top != default)
            {
                queryable = queryable.Take(queryOptions.Top);
            }

            // Materialises the result, so callers get an array rather than a deferred query over
            // the source.
            return queryable.ToArray();
        }

        private IQueryable<T> ApplyClrFilter<T>(IQueryOptions queryOptions, IQueryable<T> queryable)
        {
            var odataPath = new Microsoft.AspNet.OData.Routing.ODataPath(queryOptions.Path.GetSegments());
            var entityType = typeof(T);

            var odataContext = new ODataQueryContext(schema.Model, entityType, odataPath);
            var resolvedQueryable = queryable;

            // Search (using custom application of OData filter)
            if (queryOptions.Filter != null)
            {
                // Wraps the raw filter text as an $apply transformation, so Name eq 'x' becomes
                // filter(Name eq 'x'). ApplyQueryOption can then parse it against the model and
                // the request path.
                var filterProp = $"filter({queryOptions.Filter.Value})";
                var clrOptionParser = new ODataQueryOptionParser(schema.Model, new Microsoft.OData.UriParser.ODataPath(queryOptions.Path.GetSegments()), new Dictionary<string, string>
                {
                    { "$apply", filterProp }
                });
                
                // Applies the option with fresh default settings, not the stored copy. ApplyTo
                // returns an untyped IQueryable, so OfType narrows it back to T.
                resolvedQueryable = new ApplyQueryOption(queryOptions.Filter.Value, odataContext, clrOptionParser)
                    .ApplyTo(queryable, new ODataQuerySettings())
                    .OfType<T>();
            }

            // Paging
            if (queryOptions.Skip != default)
            {
                resolvedQueryable = resolvedQueryable.Skip(queryOptions.Skip);
            }

            if (queryOptions.Top != default)
            {
                resolvedQueryable = resolvedQueryable.Take(queryOptions.Top);
            }

            resolvedQueryable.ToArray();

            // The returned sequence is still a deferred query over the original source.
            return resolvedQueryable;
        }
    }
}
