/*
 * Turns PowerShell-style filter text into an OData filter string. It parses the text, resolving
 * variables through the caller's evaluateVariable callback. It then converts the parsed expression
 * against the given schema and logs both forms. A null filter yields null, and any failure is
 * logged and rethrown as CGraphCmdletException with code 500.
 */
using System;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.PowerShell.Converters;
using Cyverex.Graph.PowerShell.Exceptions;
using Cyverex.Graph.PowerShell.Expressions.Parsing;

namespace Cyverex.Graph.PowerShell
{
    public static class FilterHelper
    {
        public static string BuildODataFilter(string cGraphFilter, ODataSchema schema, Func<string, object> evaluateVariable)
        {
            if (cGraphFilter == null)
            {
                return null;
            }

            try
            {
                Expressions.PsExpression parsedExpression = PsExpressionParser.Parse(cGraphFilter, new PsExpressionVariableEvaluator(evaluateVariable));

                Log.TraceInformation("Parsed filter: {0}", parsedExpression);
                string returnValue = PsToODataExpressionConverter.Convert(parsedExpression, schema);
                Log.TraceInformation("OData filter: {0}", returnValue);

                return returnValue;
            }
            catch (Exception ex)
            {
                Log.TraceError("Failed: {0}", ex);
                throw new CGraphCmdletException(Strings.FilterParseError, ex, 500);
            }
        }
    }
}
