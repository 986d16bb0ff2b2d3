/*
 * Base plugin whose Start and Stop do nothing; binary plugins override them.
 */
using log4net;

namespace Cyverex.Plugins.Loader
{
    internal class PayloadPlugin
    {
        internal virtual void Start() { }

        internal virtual void Stop() { }

        internal ILog Log { get; set; }
    }
}
