/*
 * Static helpers that turn cmdlet inputs into request parameter values: the page size and overall
 * result limit, the OData filter, escaped path segments and batch parameter objects. GetTop and
 * GetMaxResults read the same three inputs but apply different precedence.
 */
using System;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.PowerShell.Exceptions;
using Cyverex.Graph.PowerShell.Expressions;
using Cyverex.Graph.PowerShell.Expressions.Parsing;
using Cyverex.Graph.PowerShell.Model.Batch;
using Cyverex.Graph.PowerShell.Converters;

namespace Cyverex.Graph.PowerShell.Requests
{
    internal sealed class RequestParametersHelper
    {
        /// <summary>
        /// Used as the page size when only a result limit or "all" is given, and as the cap on a
        /// page size derived from a limit.
        /// </summary>
        public const int DefaultMaxPageSize = 999;

        /// <summary>
        /// Precedence is top, then maxResults, then all, and the result is null when none applies.
        /// For example, top 0 with maxResults 5000 gives min(5000, 999) = 999, while top 50 gives
        /// 50 whatever the other inputs are.
        /// </summary>
        internal static int? GetTop(int top, int maxResults, bool all)
        {
            int? actualTop = null;

            if (top > 0)
            {
                actualTop = top;
            }
            else if (maxResults > 0)
            {
                actualTop = Math.Min(maxResults, DefaultMaxPageSize);
            }
            else if (all)
            {
                actualTop = DefaultMaxPageSize;
            }

            return actualTop;
        }

        internal static long GetMaxResults(int top, int maxResults, bool all)
        {
            // Precedence differs from GetTop: maxResults comes first, then all (-1), then top, and
            // -2 is returned when none applies. For example, top 10 with maxResults 100 gives 100
            // here, while GetTop gives 10.
            long actualTop = -2;

            if (maxResults > 0)
            {
                actualTop = maxResults;
            }
            else if (all)
            {
                actualTop = -1;
            }
            else if (top > 0)
            {
                actualTop = top;
            }

            return actualTop;
        }

        internal static string GetFilter(string cGraphFilter, string oDataFilter, ODataSchema schema, Func<string, object> evaluateVariable)
        {
            // With no cGraph filter the OData filter passes through unchanged, even if it is null.
            // When both filters are given, only the converted cGraph filter is used.
            if (cGraphFilter == null)
            {
                return oDataFilter;
            }

            try
            {
                PsExpression expression = PsExpressionParser.Parse(cGraphFilter, new PsExpressionVariableEvaluator(evaluateVariable));
                Log.TraceInformation("Parsed filter: {0}", expression);
                string oDataFilterResult = PsToODataExpressionConverter.Convert(expression, schema);
                Log.TraceInformation("OData filter: {0}", oDataFilterResult);
                return oDataFilterResult;
            }
            catch (Exception ex)
            {
                // Any parse or conversion failure is logged and rethrown as CGraphCmdletException
                // with FilterParseError and code 500, with the original exception kept as the
                // inner one.
                Log.TraceError("Failed: {0}", ex);
                throw new CGraphCmdletException(Strings.FilterParseError, ex, 500);
            }
        }

        internal static string EscapeODataPathSegment(string value)
        {
            // After standard escaping, parentheses become "%2528" and "%2529", and an escaped
            // slash or backslash becomes "%252F" or "%255C". The percent sign itself is escaped
            // again, so a single decode still leaves these characters escaped.
            return Uri.EscapeDataString(value).Replace("(", "%2528").Replace(")", "%2529").Replace("%2F", "%252F").Replace("%5C", "%255C");
        }

        internal static BatchRequestParameters GetBatchRequestParameters(BatchOperation request)
        {
            // The "$batch" resource type gives the batch path. Each item's id, type, request and
            // parameters are copied across unchanged.
            BatchRequestParameters result = new BatchRequestParameters
            {
                ResourceType = "$batch"
            };

            foreach (BatchRequestItem innerRequest in request.InnerRequests)
            {
                result.InnerRequests.Add(new BatchRequestParameters.BatchRequestData
                {
                    Id = innerRequest.Id,
                    Type = innerRequest.Type,
                    Request = innerRequest.Request,
                    Parameters = innerRequest.Parameters
                });
            }

            return result;
        }
    }
}
