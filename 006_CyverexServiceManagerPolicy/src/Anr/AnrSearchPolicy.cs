/*
 * Runs before a search as a synchronous policy, replacing Anr references in the request's filter
 * with comparisons on the type's chosen properties. A new AnrFilterNodeVisitor is built for each
 * call, so its property cache does not carry over between requests. The rewritten expression is
 * written back, and both filters are logged, only when the visitor reports a change and the result
 * is a single-value node.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Policy.Contracts;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Policy.Anr
{
    internal sealed class AnrSearchPolicy : Contracts.Policy
    {
        private readonly ISchema schema;
        private readonly IAnnotationService annotationService;

        public AnrSearchPolicy(
            ILog logger,
            ISchema schema,
            IAnnotationService annotationService)
            : base(logger, PolicyType.Sync, BuiltinPolicyId.AnrSearch)
        {
            this.schema = schema;
            this.annotationService = annotationService;
        }

        public override Task PreSearchAsync(SearchRequest request)
        {
            this.ReplaceAnr(request.QueryOptions);
            return base.PreSearchAsync(request);
        }

        private void ReplaceAnr(IQueryOptions queryOptions)
        {
            // Requests without query options or without a filter pass through untouched.
            if (queryOptions == null || queryOptions.Filter == null)
            {
                return;
            }

            AnrFilterNodeVisitor visitor = new(this.logger, this.schema, this.annotationService);
            // Visiting starts at the filter's root expression. A root that is an Anr node on its
            // own, not part of a binary comparison, comes back unchanged.
            var filterExpression = queryOptions.Filter.Expression.Accept(visitor);

            if (visitor.Changed && filterExpression is SingleValueNode node)
            {
                // The old text is read before the expression is assigned so that the log line can
                // show the filter before and after the rewrite.
                string oldFilter = queryOptions.Filter.Value;

                queryOptions.Filter.Expression = node;

                this.logger.InfoFormat("Old filter: '{0}' New filter: '{1}'",
                    oldFilter, queryOptions.Filter.Value);


            }
        }
    }
}
