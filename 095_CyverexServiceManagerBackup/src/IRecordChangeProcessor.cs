/*
 * Declares conversion of an entity's property changes, its creation, and its correlated or
 * generated link changes into record change items for an entity set state. The property-level
 * calls also take a correlation id. Unlike IChangeHandler, creation here takes only the entity.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface IRecordChangeProcessor
    {
        Task<IEnumerable<RecordPropChange>> ProcessModificationAsync(IEnumerable<GraphChange> changes, GraphObject entity, EntitySetState setState, string correlationId);

        Task<IEnumerable<RecordPropChange>> ProcessCreationAsync(GraphObject entity, EntitySetState setState, string correlationId);

        Task<IEnumerable<RecordLinkPropChange>> ProcessLinkChangesAsync(LinkChange linkChange, IEnumerable<CorrelatedLinkChange> correlatedChanges, EntitySetState setState);

        Task<IEnumerable<RecordLinkPropChange>> ProcessGeneratedLinkChangesAsync(LinkChange linkChange, EntitySetState setState);
    }
}
