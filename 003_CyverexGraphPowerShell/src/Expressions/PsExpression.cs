/*
 * Common base type for every filter-expression node; it carries no state or behavior of its own.
 */
namespace Cyverex.Graph.PowerShell.Expressions
{
    internal abstract class PsExpression
    {
        protected PsExpression() { }
    }
}
