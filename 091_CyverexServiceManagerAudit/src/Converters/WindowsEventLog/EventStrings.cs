namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    /// <summary>
    /// Display texts of the event operations, read by name ("EventOperation_Unlock") through
    /// reflection; the resource that held them is not part of this source, so every lookup
    /// finds no property and yields an empty string.
    /// </summary>
    internal static class EventStrings
    {
    }
}
