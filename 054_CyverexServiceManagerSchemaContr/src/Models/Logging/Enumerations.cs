/*
 * Declares event log retention modes and a log level scale whose implicit values rise from all (0)
 * to none (6).
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Logging
{
    /// <ignore/>
    public enum eventLogRetention
    {
        overwriteAsNeeded = 0,
        overwriteOlder = 1,
        doNotOverwrite = 2
    }

    /// <ignore/>
    public enum logLevel
    {
        all,
        debug,
        information,
        warning,
        error,
        critical,
        none
    }
}
