/*
 * Runs query options in memory over already-loaded graph objects and checks whether a filter can
 * be evaluated that way. Apply passes the items through the request's query options and stores the
 * remaining T items as the request's result, or marks an empty result when there is nothing to
 * query. AnalyzeFilter re-renders a filter expression with a PropertyValueCollectorVisitor and
 * reports the property values it collected.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Provider.Query.Visitors;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Provider.Query
{
    public class RuntimeQuery : IRuntimeQuery
    {
        #region Fields

        private readonly ILog logger;

        #endregion

        #region Constructors

        public RuntimeQuery(ILog logger)
        {
            this.logger = logger;
        }

        #endregion

        #region Methods

        public void Apply<T>(IEnumerable<T>? sourceItems, SearchRequest request) where T : GraphObject
        {
            // Null or empty input sets an empty result without running the query options.
            if (sourceItems == null || !sourceItems.Any())
            {
                request.SetEmptyResult();
                return;
            }

            // OfType keeps only results that are still of type T.
            var items = request.QueryOptions.ApplyToGraph(sourceItems).OfType<T>();

            // ToArray runs the query once before the result enumerator is created.
            request.SetResult(new CollectionSearchResultsEnumerator(items.ToArray()));
        }

        public FilterCheckResult AnalyzeFilter(IQueryFilter filter)
        {
            // Defaults to unsupported with no values, which is also the result for a filter
            // without an expression.
            FilterCheckResult result = new FilterCheckResult()
            {
                Values = Enumerable.Empty<FilterPropValue>(),
                RuntimeQuerySupported = false
            };
            if (filter.Clause?.Expression == null)
            {
                return result;
            }
            result.FilterText = filter.Value;
            PropertyValueCollectorVisitor visitor = new();
            // The visitor's text must equal the filter's escaped text; on a mismatch an error is
            // logged and support stays false, though the collected values are still returned.
            if (visitor.TranslateNode(filter.Clause?.Expression) != filter.ValueEscaped)
            {
                logger.Error($"Buggy rule filter indexing failed {filter.Value}");
            }
            else
            {
                // Supported only when at least one property was collected and none of them is
                // dynamic.
                result.RuntimeQuerySupported = visitor.CollectedProps.Any() && visitor.CollectedProps.All(a => !a.IsDynamic);
            }
            result.Values = visitor.CollectedProps;
            return result;
        }

        #endregion
    }
}
