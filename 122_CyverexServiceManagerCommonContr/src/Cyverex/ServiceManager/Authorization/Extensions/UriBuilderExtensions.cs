/*
 * Drops a default port so the URI prints without it: https on 443 or http on 80 gets port -1.
 */
using System;

namespace Cyverex.ServiceManager.Authorization.Extensions
{
    public static class UriBuilderExtensions
    {
        public static void NormalizeUri(this UriBuilder builder)
        {
            if ((builder.Scheme == "https" && builder.Port == 443)
                || (builder.Scheme == "http" && builder.Port == 80))
            {
                builder.Port = -1;
            }
        }
    }
}
