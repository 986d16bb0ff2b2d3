/*
 * Carries two optional host preferences, PreferredDC and PreferredGC, both null until set.
 */
using Ensure.That;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    internal sealed class AdConnectParams
    {
        public string PreferredDC { get; set; }

        public string PreferredGC { get; set; }
    }
}
