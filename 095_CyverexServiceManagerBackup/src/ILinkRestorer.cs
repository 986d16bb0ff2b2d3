/*
 * Declares link-property restores: from a stored object onto a live one (optionally with records),
 * from an explicit set of stored links, or from one record. A preparation step yields links from a
 * stored object and its records.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface ILinkRestorer
    {
        Task RestoreLinksAsync(string linkProperty, GraphObject storedObject, GraphObject liveObject, RestoreContext restoreCtx, IList<GraphObject> records = null);

        Task RestoreLinksAsync(string linkProperty, GraphObject storedObject, IEnumerable<GraphObject> storedLinks, RestoreContext restoreCtx);

        Task RestoreRecordLinksAsync(string linkProperty, GraphObject liveObject, GraphObject record, RestoreContext restoreCtx);

        Task<IEnumerable<GraphObject>> PrepareRestoreAsync(string linkProperty, GraphObject storedObject, IList<GraphObject> records);
    }
}
