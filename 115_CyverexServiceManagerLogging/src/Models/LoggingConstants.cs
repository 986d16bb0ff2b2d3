/*
 * Holds a single constant string visible only inside this assembly.
 */
namespace Cyverex.ServiceManager.Logging.Models
{
    internal class LoggingConstants
    {
        internal const string SettingId = "5BA1BB6E-8147-40B7-BF9D-01B5B70CEF4D";
    }
}
