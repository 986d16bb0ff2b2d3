/*
 * Carries errors raised while generating SQL from an AST. It has the usual constructors (none,
 * message, message with inner exception, serialization), plus one overload that builds its message
 * from a line and column.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace Cyverex.PolicyManager.Common.Filters.Sql
{
    /// <summary>
    /// Errors thrown while generating AST SQL statements
    /// </summary>
    public class ConvertAstToSqlException : Exception
    {

        /// <summary>
        /// Chains to the message overload; for example, (3, 14) gives "Parsing error.. Line: 3
        /// Column: 14".
        /// </summary>
        public ConvertAstToSqlException(int line, int column)
            : this($"Parsing error.. Line: {line} Column: {column}")
        {
        }

        public ConvertAstToSqlException()
        {
        }

        public ConvertAstToSqlException(string message) : base(message)
        {
        }

        public ConvertAstToSqlException(string message, Exception innerException) : base(message, innerException)
        {
        }

        [SecuritySafeCritical]
        protected ConvertAstToSqlException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
