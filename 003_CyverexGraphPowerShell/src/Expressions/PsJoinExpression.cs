/*
 * Represents two or more operands joined by one logical operator and renders them as PowerShell
 * -and/-or text. Create is the only way to build one, because the constructor is private. When the
 * right-hand operand is a join with the same operator, Create merges its operands into the new
 * list, so chains built right-to-left stay flat.
 */
using System.Collections.Generic;

using Cyverex.Graph.Common;
using System.Linq;

namespace Cyverex.Graph.PowerShell.Expressions
{
    internal sealed class PsJoinExpression : PsExpression
    {
        private readonly List<PsExpression> _expressions = new List<PsExpression>();

        private PsJoinExpression(JoinOperator op)
        {
            Operator = op;
        }

        public JoinOperator Operator { get; private set; }

        public List<PsExpression> Expressions { get { return _expressions; } }

        public override string ToString()
        {
            // Any operator other than And renders as -or. Operands are joined without parentheses,
            // so grouping has to come from a group expression among the operands.
            return string.Join(Operator == JoinOperator.And ? " -and " : " -or ", Expressions.Select(o => o.ToString()));
        }

        public static PsJoinExpression Create(JoinOperator op, PsExpression first, PsExpression second)
        {
            ExceptionHelper.CheckArgumentNotNull(first, "first");
            ExceptionHelper.CheckArgumentNotNull(second, "second");

            var items = new List<PsExpression> { first };
            // Only the second operand is flattened: Create(And, a, Create(And, b, c)) gives [a, b,
            // c], but Create(And, Create(And, a, b), c) gives [join, c]. A second operand with a
            // different operator is kept as one nested item.
            if (second is PsJoinExpression && ((PsJoinExpression)second).Operator == op)
            {
                items.AddRange(((PsJoinExpression)second).Expressions);
            }
            else
            {
                items.Add(second);
            }

            var expr = new PsJoinExpression(op);
            expr.Expressions.AddRange(items);
            return expr;
        }
    }
}
