/*
 * Hands out a new, empty MSAL token cache on every property read.
 */
using Microsoft.Identity.Client;

namespace Cyverex.Graph.PowerShell
{
    static class DefaultTokenCache
    {
        public static TokenCache TokenCache
        {
            get
            {
                // Two reads never return the same cache object.
                return new TokenCache();
            }
        }
    }
}
