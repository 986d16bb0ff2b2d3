/*
 * Declares a handler for one kind of link between a parent and a child, described by LinkPropInfo.
 * It covers a responsibility check, link creation and deletion, confirmation of a restore, and
 * building a LinkPair for a creation or deletion. It also reads the live links of an entity.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface ILinkRestoreHandler
    {
        Task<bool> IsResponsibleAsync(GraphObject childObject, GraphObject parentObject, LinkPropInfo linkInfo, RestoreContext restoreCtx);

        Task CreateLinkAsync(GraphObject storedLink, GraphObject parentLiveObject, LinkPropInfo linkInfo, RestoreContext restoreCtx);

        Task DeleteLinkAsync(GraphObject liveLink, GraphObject parentLiveObject, LinkPropInfo linkInfo, RestoreContext restoreCtx);

        Task<bool> ConfirmRestoreAsync(GraphObject parentObject, LinkPropInfo linkPropInfo, RestoreContext context);

        Task<LinkPair> BuildLinkPairAsync(GraphObject parentObject, GraphObject childObject, bool creation, LinkPropInfo linkPropInfo, RestoreContext context);

        Task<List<GraphObject>> GetLiveLinksAsync(GraphObject entity, LinkPropInfo linkPropInfo, RestoreContext context);
    }
}
