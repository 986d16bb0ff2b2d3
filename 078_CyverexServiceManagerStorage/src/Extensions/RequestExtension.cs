/*
 * Reads request custom options as flags.
 */
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.Storage.Extensions
{
    internal static class RequestExtension
    {
        internal static bool IsRawRequest(this Request request)
        {
            // A missing or unreadable option counts as false.
            return GetBooleanOption(request, "rawRequest").GetValueOrDefault();
        }

        private static bool? GetBooleanOption(this Request request, string name)
        {
            // The lookup is null-safe, so a missing Context or CustomOptions gives null.
            if (request.Context?.CustomOptions?.TryGetValue(name, out var customValue) == true)
            {
                if (!customValue.Any())
                {
                    return null;
                }

                // A value is used only when exactly one is given and Boolean.TryParse accepts it
                // ("true" or "True"); several values give null.
                if (customValue.Count == 1 && Boolean.TryParse(customValue.First(), out var castedValue))
                {
                    return castedValue;
                }
            }

            return null;
        }
    }
}
