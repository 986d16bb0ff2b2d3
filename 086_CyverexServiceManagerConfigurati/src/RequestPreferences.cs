/*
 * Reads the HTTP Prefer header to tell whether the client asked for a response with no body.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace Cyverex.ServiceManager.Configuration.Routing
{
    internal static class RequestPreferences
    {
        internal static bool PrefersNoContent(this IHeaderDictionary headers)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(headers);

            if (!headers.TryGetValue("Prefer", out var values))
            {
                return false;
            }

            // True when any Prefer value contains return=minimal as a substring, as in
            // "respond-async, return=minimal"; a missing header gives false.
            return values.FirstOrDefault(c => c.IndexOf("return=minimal") >= 0) is not null;
        }
    }
}
