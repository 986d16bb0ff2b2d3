/*
 * Detects the concurrency-violation error by its code suffix, either from a code already read or
 * from a response body shaped like {"error":{"code":...}}.
 */
namespace Cyverex.Graph.Client.Http
{
    using System;
    using System.Net.Http;
    using System.Threading.Tasks;

    using Cyverex.Graph.Common.Diagnostics;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    internal static class ConcurrencyViolationHelper
    {
        private const string ErrorCodeSuffix = "ConcurrencyViolation";

        /// <summary>
        /// Case-insensitive suffix test; a null code gives false.
        /// </summary>
        public static bool IsConcurrencyViolation(string errorCode)
        {
            return (errorCode != null) && errorCode.EndsWith(ErrorCodeSuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// No content, blank text, invalid JSON or any other exception gives false, with a warning
        /// logged for exceptions.
        /// </summary>
        public static async Task<bool> IsConcurrencyViolationAsync(HttpResponseMessage response)
        {
            if (response.Content == null)
            {
                return false;
            }
            
            try
            {
                string content = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(content))
                {
                    return false;
                }

                JObject jResult = JObject.Parse(content);

                // A missing error object or code yields null and therefore false.
                string code = (string)jResult["error"]?["code"];

                return IsConcurrencyViolation(code);
            }
            catch (Exception ex)
            {
                Log.TraceWarning("IsConcurrencyViolationAsync. Error: {0}", ex);
                return false;
            }
        }
    }
}
