/*
 * Literal token holding finished SQL text, such as a quoted string, a hex binary value, a bare
 * column name or a formatted number; null is refused, and ToString returns the text unchanged.
 */
using System;

namespace Cyverex.PolicyManager.Common.Filters.Sql
{
    /// <summary>
    /// Generic SqlFilterToken for input-sql filters.
    /// </summary>
    public sealed class StringSqlFilterToken
        : SqlFilterToken
    {
        public StringSqlFilterToken(string value)
            : base(SqlFilterTokenKind.Literal)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            Value = value;
        }

        public string Value { get; private set; }

        public override string ToString()
        {
            return Value;
        }
    }
}
