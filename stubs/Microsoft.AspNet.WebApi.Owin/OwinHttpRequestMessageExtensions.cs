// Stand-in for the Microsoft.AspNet.WebApi.Owin package (not served by any registry here): the request's OWIN
// context, which the OWIN host leaves in the request's properties under "MS_OwinContext"/"MS_OwinEnvironment".
using System.Collections.Generic;
using Microsoft.Owin;

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            if (request.Properties.TryGetValue("MS_OwinContext", out var context))
            {
                return context as IOwinContext;
            }
            if (request.Properties.TryGetValue("MS_OwinEnvironment", out var environment))
            {
                return new OwinContext((IDictionary<string, object>)environment);
            }
            return null;
        }
    }
}
