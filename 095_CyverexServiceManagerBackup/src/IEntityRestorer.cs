/*
 * Declares property restores for an entity pair: from its stored state (optionally as an
 * undelete), from a single record, or as of a given date. It also declares applying a patch object
 * to a live object.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface IEntityRestorer
    {
        Task RestorePropsAsync(EntityPair entity, RestoreContext restoreCtx, bool undelete = false);

        Task RestoreRecordPropsAsync(EntityPair entity, GraphObject record, RestoreContext restoreCtx);

        Task RestorePropsToDateAsync(EntityPair entity, DateTime dateTime, RestoreContext restoreCtx);

        Task UpdatePropsAsync(GraphObject liveObject, GraphObject patch, RestoreContext restoreCtx);
    }
}
