namespace Cyverex.PolicyManager
{
    /// <summary>The service adoption database's per-service tables (Exchange Online, Skype, SharePoint, OneDrive, Teams, Yammer).</summary>
    public enum DbServiceAdoptionTables
    {
        sAExchangeOnlineDb,
        sASkypeDb,
        sASharepointDb,
        sAOneDriveDb,
        sATeamsDb,
        sAYammerDb
    }
}
