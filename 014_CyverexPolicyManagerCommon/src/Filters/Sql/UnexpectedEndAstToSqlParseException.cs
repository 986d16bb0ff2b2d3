using System;
using System.Runtime.Serialization;
using System.Security;
using Cyverex.PolicyManager.Common.Filters.Sql;

namespace Cyverex.PolicyManager.Common.Filters.Sql
{
    public class UnexpectedEndAstToSqlParseException
        : Exception
    {
        public UnexpectedEndAstToSqlParseException()
            : base("Unexpected end of expression") { }

        public UnexpectedEndAstToSqlParseException(string message)
            : base(message) { }

        public UnexpectedEndAstToSqlParseException(string message, Exception innerException)
            : base(message, innerException) { }

#if !NETSTANDARD1_6
        [SecuritySafeCritical]
        protected UnexpectedEndAstToSqlParseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
#endif
    }
}
