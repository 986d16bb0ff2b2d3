/*
 * Holds fixed uppercase command names, such as TOPCPU and TOPREADS, as internal string constants.
 */
namespace Cyverex.ServiceManager.Storage;

internal static class BuiltinCommandNames
{
    internal const string TopEexec = "TOPEXEC";
    internal const string TopCpu = "TOPCPU";
    internal const string TopReads = "TOPREADS";
    internal const string TopWrites = "TOPWRITES";
    internal const string TopSize = "TOPSIZE";
}
