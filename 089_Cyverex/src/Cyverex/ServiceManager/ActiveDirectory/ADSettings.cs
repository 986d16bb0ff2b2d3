/*
 * Holds three timeouts with defaults of 20 minutes, 5 minutes and 15 seconds, plus an optional
 * PreferredDC name that starts out null.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using System;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    internal sealed class ADSettings
    {
        public TimeSpan CacheTimeout { get; set; } = TimeSpan.FromMinutes(20);

        public TimeSpan FailureCacheTimeout { get; set; } = TimeSpan.FromMinutes(5);

        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(15);

        public string PreferredDC { get; set; }
    }
}
