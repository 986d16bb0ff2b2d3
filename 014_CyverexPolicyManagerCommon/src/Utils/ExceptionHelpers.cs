/*
 * Flattens an exception chain into one string, with the outer message first and each
 * InnerException's message on its own line.
 */
using System;
using System.Text;

namespace Cyverex.PolicyManager.Common.Utils
{
    public static class ExceptionHelpers
    {
        /// <summary>
        /// Extract message from exception and all inner exception/s.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static string ExtractExceptionMessages(this Exception ex)
        {
            if (ex == null)
                return null;

            var sb = new StringBuilder();
            sb.Append(ex.Message);
            // Follows only InnerException links, so for an AggregateException only the first inner
            // exception and its own chain appear.
            for (var exception = ex.InnerException; exception != null; exception = exception.InnerException)
                sb.AppendFormat("{0}{1}", Environment.NewLine, exception.Message);

            return sb.ToString();
        }
    }
}
