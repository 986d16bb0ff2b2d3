using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Provider.Query.Visitors;
using Microsoft.OData.UriParser;
using Microsoft.OData.UriParser.Aggregation;

namespace Cyverex.ServiceManager.Provider.Query
{
    /// <summary>
    /// Writes a parsed $apply clause back as query text, transformations joined with '/', e.g.
    /// "filter(a eq 1)/groupby((name),aggregate($count as total))".
    /// </summary>
    public class ApplyClauseTranslator
    {
        private readonly TextNodeVisitor visitor = new TextNodeVisitor();

        public string Translate(ApplyClause clause)
        {
            return clause?.Transformations == null
                ? string.Empty
                : string.Join("/", clause.Transformations.Select(Translate));
        }

        public string Translate(TransformationNode node)
        {
            switch (node)
            {
                case FilterTransformationNode filter:
                    return $"filter({visitor.TranslateNode(filter.FilterClause.Expression)})";

                case ComputeTransformationNode compute:
                    return $"compute({string.Join(",", compute.Expressions.Select(item => $"{visitor.TranslateNode(item.Expression)} as {item.Alias}"))})";

                case GroupByTransformationNode groupBy:
                    var names = string.Join(",", GetGroupingPaths(groupBy.GroupingProperties, null));
                    return groupBy.ChildTransformations == null
                        ? $"groupby(({names}))"
                        : $"groupby(({names}),{Translate(groupBy.ChildTransformations)})";

                case AggregateTransformationNode aggregate:
                    return $"aggregate({string.Join(",", aggregate.AggregateExpressions.Select(Translate))})";

                case ExpandTransformationNode:
                    // An expand step carries a select/expand tree, not text this translator writes.
                    return "expand()";

                default:
                    return node.Kind.ToString().ToLowerInvariant();
            }
        }

        private string Translate(AggregateExpressionBase expression)
        {
            if (expression is AggregateExpression aggregate)
            {
                // "$count as alias" has no expression of its own.
                if (aggregate.Method == AggregationMethod.VirtualPropertyCount)
                {
                    return $"$count as {aggregate.Alias}";
                }

                var method = aggregate.Method == AggregationMethod.Custom
                    ? aggregate.MethodDefinition?.MethodLabel
                    : aggregate.Method.ToString().ToLowerInvariant();

                return $"{visitor.TranslateNode(aggregate.Expression)} with {method} as {aggregate.Alias}";
            }

            if (expression is EntitySetAggregateExpression entitySet)
            {
                return $"{entitySet.Alias}({string.Join(",", entitySet.Children.Select(Translate))})";
            }

            return expression.Alias;
        }

        private static IEnumerable<string> GetGroupingPaths(IEnumerable<GroupByPropertyNode> properties, string prefix)
        {
            foreach (var property in properties ?? Enumerable.Empty<GroupByPropertyNode>())
            {
                var name = prefix == null ? property.Name : prefix + "/" + property.Name;

                if (property.ChildTransformations != null && property.ChildTransformations.Any())
                {
                    foreach (var child in GetGroupingPaths(property.ChildTransformations, name))
                    {
                        yield return child;
                    }
                }
                else
                {
                    yield return name;
                }
            }
        }
    }
}
