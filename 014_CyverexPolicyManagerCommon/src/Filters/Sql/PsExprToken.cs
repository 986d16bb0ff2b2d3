using System;

namespace Cyverex.PolicyManager.Common.Filters.Sql
{
    /// <summary>
    /// Powershell SQL token
    /// </summary>
    public sealed class PsExprToken : SqlFilterToken
    {
        public PsExprToken(string psExpression)
            : base(SqlFilterTokenKind.PsExpr)
        {
            // A null expression is rejected, so ToString never returns null.
            if (psExpression == null)
                throw new ArgumentNullException("psExpression");

            PsExpression = psExpression;
        }

        /// <summary>
        /// Powershell string value
        /// </summary>
        public string PsExpression { get; private set; }

        /// <summary>
        /// Evaluation value
        /// </summary>
        public object EvaluatedValue { get; set; }
        /// <summary>
        /// Evaluation error
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Return the text version of this token. This is just the Powershell expression
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return PsExpression;
        }
    }
}
