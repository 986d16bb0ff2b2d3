/*
 * Wraps a single non-null inner expression so that it renders inside parentheses, using the inner
 * node's own ToString for the text between them.
 */
using Cyverex.Graph.Common;

namespace Cyverex.Graph.PowerShell.Expressions
{
    internal sealed class PsGroupExpression : PsExpression
    {
        public PsGroupExpression(PsExpression innerExression)
        {
            ExceptionHelper.CheckArgumentNotNull(innerExression, "innerExression");

            Expression = innerExression;
        }

        public PsExpression Expression { get; private set; }

        public override string ToString()
        {
            // Example: an inner join rendering as "A -or B" comes out as "(A -or B)".
            return string.Format("({0})", Expression);
        }
    }
}
