/*
 * Calls the non-public static RequestPrefersMaxPageSize method of the RequestPreferenceHelpers
 * type in the OData assembly through reflection. It reports the page size that a request's headers
 * ask for.
 */
using System;
using System.Net.Http.Headers;
using System.Reflection;
using Microsoft.AspNet.OData.Query;

namespace Cyverex.Api.Graph.Contracts.Attributes
{
    internal static class RequestPreferenceHelpersProxy
    {
        private static readonly Type RequestPreferenceHelpersType;
        private static readonly MethodInfo RequestPrefersMaxPageSizeMethod;

        static RequestPreferenceHelpersProxy()
        {
            RequestPreferenceHelpersType = ReflectionUtils.FindType(typeof(ODataQueryOptions).Assembly, "RequestPreferenceHelpers");
            // If the type is not found, the method stays null, because the lookup loop never runs
            // for a null type.
            RequestPrefersMaxPageSizeMethod = ReflectionUtils.FindPrivateStaticMethod(RequestPreferenceHelpersType, "RequestPrefersMaxPageSize");
        }

        internal static bool RequestPrefersMaxPageSize(object headers, out int pageSize)
        {
            pageSize = -1;
            if (RequestPrefersMaxPageSizeMethod == null)
                return false;

            var args = new object[] { headers, null };
            // pageSize stays -1 and false is returned unless the call returns true and fills the
            // out slot with an int.
            var result = (bool)RequestPrefersMaxPageSizeMethod.Invoke(null, args);

            if (result && args[1] != null && args[1] is int)
            {
                pageSize = (int)args[1];
                return result;
            }

            return false;
        }
    }
}
