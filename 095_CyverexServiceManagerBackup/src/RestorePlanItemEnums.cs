/*
 * Kinds and current states of restore plan items. The numeric ObjectNature values also set the
 * order in which undelete items are listed.
 */
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    internal enum ObjectNature
    {
        Other = 0,
        AD = 1,
        Office = 2,
        Synced = 3
    }

    internal enum ObjectState
    {
        None = 0,
        Alive = 1,
        SoftDeleted = 2,
        HardDeleted = 3
    }
}
