/*
 * Holds a single non-null operand that is to be negated. The class adds no rendering of its own.
 */
using Cyverex.Graph.Common;

namespace Cyverex.Graph.PowerShell.Expressions
{
    internal sealed class PsNotExpression : PsExpression
    {
        public PsNotExpression(PsExpression expression)
        {
            ExceptionHelper.CheckArgumentNotNull(expression, "expression");

            Expression = expression;
        }

        public PsExpression Expression { get; private set; }
    }
}
