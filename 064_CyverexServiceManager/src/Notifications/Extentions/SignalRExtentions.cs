/*
 * Reads the first value of a query parameter and converts it to T with Convert.ChangeType.
 * Nullable types are unwrapped before conversion. A missing or blank parameter yields null or
 * default, and a value that cannot be converted throws.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.Notifications.Extentions
{
    public static class SignalRExtentions
    {
        public static T GetQueryParameterValue<T>(this IQueryCollection httpQuery, string queryParameterName)
        {
            if (httpQuery.TryGetValue(queryParameterName, out var requestedSources)
                               && requestedSources.Any())
            {
                var str = requestedSources.FirstOrDefault();

                // For T = int?, conversion targets int, so "30" becomes 30 and is then cast back
                // to int?.
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);

                return (T)(string.IsNullOrWhiteSpace(str) ? null : Convert.ChangeType(str, type));
            }

            return default;
        }
    }
}
