/*
 * Models one comparison of a named property against a value, with a flag that records whether the
 * value should be quoted.
 */
using Cyverex.Graph.Common;

namespace Cyverex.Graph.PowerShell.Expressions
{
    internal sealed class PsSimpleExpression : PsExpression
    {
        public PsSimpleExpression(string propertyName, BinaryOperator op, object value, bool doNotQuote)
        {
            ExceptionHelper.CheckArgumentNotNull(propertyName, "propertyName");

            PropertyName = propertyName;
            Operator = op;
            Value = value;
            DoNotQuote = doNotQuote;
        }

        public string PropertyName { get; private set; }

        public BinaryOperator Operator { get; private set; }

        public object Value { get; private set; }

        public bool DoNotQuote { get; private set; }

        public override string ToString()
        {
            // Writes the operator's enum name after a dash and a null value as the literal null.
            // DoNotQuote is not read here, so this method never adds quotes around the value.
            return string.Format("{0} -{1} {2}", PropertyName, Operator, Value == null ? "null" : Value);
        }
    }
}
