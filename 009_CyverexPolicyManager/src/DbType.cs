/*
 * Enumerates seven databases with explicit integer codes, 0 through 6, so each member's number is
 * fixed.
 */
namespace Cyverex.PolicyManager
{
    public enum DbType
    {
        ConfigurationDb = 0,
        RunHistoryDb    = 1,
        ManagementHistroyDb = 2,
        TimeSavingDb = 3,
        WorkItemsDb = 4,
        VaDb = 5,
        ServiceAdoptionDb = 6
    }
}
