/*
 * Wraps a parsed OData filter clause together with its text form and keeps the two in step. The
 * text comes from the caller or is regenerated from the expression by TextNodeVisitor, and any
 * change to the expression rebuilds both.
 */
using System.Collections.Generic;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Query.Visitors;

namespace Cyverex.ServiceManager.Provider.Query
{
    public class QueryFilter : IQueryFilter
    {
        public QueryFilter(FilterClause clause, string originalFilter)
        {
            Clause = clause;
            // When no original text is given, the text is rebuilt from the expression tree.
            Value = originalFilter ?? new TextNodeVisitor().TranslateNode(clause.Expression);
        }

        public RangeVariable RangeVariable => Clause.RangeVariable;

        public SingleValueNode Expression
        {
            // Update text as well if expression has been changed
            get { return Clause.Expression; }
            set
            {
                // Keeps the existing range variable. Value is regenerated, so any original raw
                // text is replaced.
                Clause = new FilterClause(value, RangeVariable);
                Value = new TextNodeVisitor().TranslateNode(Clause.Expression);
            }
        }

        public FilterClause Clause { get; private set; }

        public string Value { get; private set; }

        public IEnumerable<string> AffectedProps
        {
            get
            {
                // Uses a fresh visitor on each read, so the list reflects the current expression.
                var visitor = new AttrCollectorVisitor();
                Expression.Accept(visitor);

                return visitor.Collected;
            }
        }

        public override string ToString()
        {
            return Value;
        }

        public string ValueEscaped => new TextNodeVisitor(true).TranslateNode(Clause.Expression);

        public void ReplaceProperty(string original, string desired, IEdmStructuredType type)
        {
            var visitor = new NodeReplaceVisitor(original, desired, type);
            // A result that is not a single-value node falls back to a null constant. The setter
            // runs only when the visitor reports a change, so Value is left untouched otherwise.
            var expression = (Expression.Accept(visitor) as SingleValueNode) ?? new ConstantNode(null);

            if (visitor.IsUpdated)
            {
                // Update expression after replace
                Expression = expression;
            }
        }
    }
}
