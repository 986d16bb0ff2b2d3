using System;
using System.Collections.Generic;
using System.Text;

namespace Cyverex.Api.Graph.Contracts.Attributes
{
    /// <summary>
    /// Rebuilds the request query string with every parameter except $skip, then appends a new
    /// $skip.
    /// </summary>
    internal static class GetNextPageHelper
    {
        internal static Uri GetNextPageLink(Uri requestUri, IEnumerable<KeyValuePair<string, string>> queryParameters, int pageSize)
        {
            var queryBuilder = new StringBuilder();
            // The new offset is the page size plus any old $skip, e.g. 10 plus 30 gives $skip=40.
            var skipTokenValue = pageSize;
            foreach (var kvp in queryParameters)
            {
                var queryName = kvp.Key;
                var queryValue = kvp.Value;

                // If $skip was specified, adjust the skipToken to be the sum of the page size and the original $skip value.
                if (queryName == "$skip")
                {
                    int skipValue;
                    // A $skip value that is not a number is dropped and adds nothing to the
                    // offset.
                    if (int.TryParse(queryValue, out skipValue))
                    {
                        skipTokenValue += skipValue;
                    }
                }
                else
                {
                    // Escape the parameter name, keeping the leading '$' of OData query names unescaped.
                    var escapedODataName = queryName.Length > 0 && queryName[0] == '$'
                        ? "$" + Uri.EscapeDataString(queryName.Substring(1))
                        : Uri.EscapeDataString(queryName);

                    // Escape the parameter value.
                    var escapedValue = Uri.EscapeDataString(queryValue);

                    // Add the name=value pair to the new query.
                    queryBuilder.Append(escapedODataName);
                    queryBuilder.Append('=');
                    queryBuilder.Append(escapedValue);
                    queryBuilder.Append('&');
                }
            }

            // Finally! Add $skip query parameter so we know where to start from for next page.
            queryBuilder.AppendFormat("$skip={0}", skipTokenValue);

            // Keeps the scheme, host and path of the request; only the query part is replaced.
            return new UriBuilder(requestUri) { Query = queryBuilder.ToString() }.Uri;
        }
    }
}
