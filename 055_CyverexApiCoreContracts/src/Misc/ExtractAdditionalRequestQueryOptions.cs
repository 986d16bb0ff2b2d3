using System.Net.Http;
using System.Linq;
using System;

namespace Cyverex.Api.Core.Contracts.Misc
{
    /// <summary>
    /// GET request options parser, to retrive all additional request query options. 
    /// </summary>
    public static class ExtractAdditionalRequestQueryOptions
    {
        /// <summary>
        /// Get additional request query options for a http request. 
        /// </summary>
        /// <param name="request">The request to extract  additional request query options.</param>
        /// <returns>Instance of a request additional query options. <see cref="AdditionalRequestQueryOptions"/></returns>
        public static IAdditionalRequestQueryOptions Get(
            this HttpRequestMessage request)
        {
            var queryOptions = request.GetQueryNameValuePairs();
            bool isAnonymizeData = false;

            // With no query parameters the flag stays false.
            if (queryOptions != null && queryOptions.Any())
            {
                // Both name and value match case-insensitively; only the value "true" sets the
                // flag, and any other value leaves it false.
                var anonymizeOptionPair = queryOptions.Where(z => string.Compare(z.Key, AdditionalRequestQueryOptions.AnonymizeData, StringComparison.OrdinalIgnoreCase) == 0
                && string.Compare(z.Value, "True", StringComparison.OrdinalIgnoreCase) == 0).ToList();

                // Any one matching pair sets the flag, even if the parameter is repeated with
                // other values.
                if (anonymizeOptionPair != null && anonymizeOptionPair.Count > 0)
                {
                    isAnonymizeData = true;
                }
            }

            return new AdditionalRequestQueryOptions() { IsAnonymizeData = isAnonymizeData };
        }
    }
}
