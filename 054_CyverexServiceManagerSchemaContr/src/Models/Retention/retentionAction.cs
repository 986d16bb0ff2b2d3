/*
 * Declares what retention does with an item: remove (0), or move it to archive.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Retention
{
    /// <ignore/>
    public enum retentionAction
    {
        remove = 0,

        moveToArchiveWhenAvailable = 1,

        alwaysMoveToArchive = 2
    }
}
