/*
 * Wraps a parsed OData apply clause and, in the constructor, extracts the parts callers ask about:
 * the first filter transformation as a QueryFilter, the expressions of all compute
 * transformations, and from the first groupby its distinct grouping property names and the alias
 * of a count aggregate. These are set once there, except Filter, which stays writable. ToString
 * rebuilds text from the whole clause rather than from the extracted parts.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Microsoft.OData.UriParser;
using Microsoft.OData.UriParser.Aggregation;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Query
{
    public class QueryApply : IQueryApply
    {
        public QueryApply(ApplyClause clause)
        {
            Clause = clause;

            // Only the first filter transformation is kept.
            var filter = clause.Transformations?.OfType<FilterTransformationNode>().FirstOrDefault();
            if (filter is not null)
            {
                Filter = new QueryFilter(filter.FilterClause, null);
            }

            var computations = clause.Transformations?.OfType<ComputeTransformationNode>();
            if (computations is not null)
            {
                // Expressions of every compute transformation are flattened into one array; it
                // stays null only when the clause has no transformation list.
                ComputeExpressions = computations.SelectMany(n => n.Expressions).ToArray();
            }

            var groupBy = clause.Transformations?.OfType<GroupByTransformationNode>().FirstOrDefault();
            if (groupBy is not null)
            {
                GroupNames = groupBy.GroupingProperties?.Select(item => item.Name).Distinct().ToArray();

                if ((groupBy.ChildTransformations is not null) &&
                    (groupBy.ChildTransformations.Kind == TransformationNodeKind.Aggregate))
                {
                    var transf = groupBy.ChildTransformations as AggregateTransformationNode;

                    // Takes the first property aggregate using the virtual count property, which
                    // is the $count aggregate; CountAlias stays null when there is none or the
                    // child is not an aggregate.
                    var countExpr = transf.AggregateExpressions.OfType<AggregateExpression>()
                        .Where(item => item.Method == AggregationMethod.VirtualPropertyCount && item.AggregateKind == AggregateExpressionKind.PropertyAggregate)
                        .FirstOrDefault();

                    CountAlias = countExpr?.Alias;
                }
            }
        }

        public bool IsComputed(string name)
        {
            // Alias match ignores case, so Total and total both match; false when
            // ComputeExpressions is null.
            return (ComputeExpressions is not null) && ComputeExpressions.Any(c => c.Alias.Equals(name, System.StringComparison.OrdinalIgnoreCase));
        } 

        public ComputeExpression[] ComputeExpressions { get; }

        public IQueryFilter Filter { get; set; }

        public ApplyClause Clause { get; }

        public IEnumerable<string> GroupNames { get; private set; }

        public string CountAlias { get; private set; }

        public override string ToString()
        {
            return new ApplyClauseTranslator().Translate(Clause);
        }
    }
}
