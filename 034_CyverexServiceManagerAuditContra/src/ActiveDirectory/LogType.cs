namespace Cyverex.ServiceManager.Audit.Contracts.ActiveDirectory
{
    /// <summary>
    /// The Windows event log an entry was read from.
    /// </summary>
    public enum LogType
    {
        Application,
        Security,
        System,
        DirectoryService
    }
}
