/*
 * Declares a pluggable handler for recorded changes. IsResponsibleAsync asks, per change kind,
 * property names, entity and entity set state, whether this handler applies. The process methods
 * turn property changes into RecordPropChange items and link changes into RecordLinkPropChange
 * items. They mirror IRecordChangeProcessor, except that creation here also receives the change
 * list.
 */
using Cyverex.ServiceManager.Backup.Cache;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface IChangeHandler
    {
        Task<bool> IsResponsibleAsync(PropChangeKind changeKind, IEnumerable<string> properties, GraphObject entity, EntitySetState setState);
        Task<IEnumerable<RecordPropChange>> ProcessModificationAsync(IEnumerable<GraphChange> changes, GraphObject entity, EntitySetState setState, string correlationId);

        Task<IEnumerable<RecordPropChange>> ProcessCreationAsync(IEnumerable<GraphChange> changes, GraphObject entity, EntitySetState setState, string correlationId);

        Task<IEnumerable<RecordLinkPropChange>> ProcessLinkChangesAsync(LinkChange linkChange, IEnumerable<CorrelatedLinkChange> correlatedChanges, EntitySetState setState);

        Task<IEnumerable<RecordLinkPropChange>> ProcessGeneratedLinkChangesAsync(LinkChange linkChange, EntitySetState setState);
    }
}
