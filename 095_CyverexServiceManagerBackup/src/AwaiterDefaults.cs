/*
 * Holds the default delay and timeout values, both 1000, for use within the assembly.
 */
namespace Cyverex.ServiceManager.Backup
{
    internal static class AwaiterDefaults
    {
        internal const int Delay = 1000;

        internal const int Timeout = 1000;
    }
}
