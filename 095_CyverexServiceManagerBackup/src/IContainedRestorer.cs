/*
 * Declares restore, creation and deletion of objects contained under a parent graph object within
 * a restore context, plus a synchronous lookup of contained-object info by path.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface IContainedRestorer
    {
        Task RestoreAsync(string linkOriginalPath, GraphObject parentObject, RestoreContext restoreCtx);

        Task<ProtectedObject> CreateAsync(string originalPath, GraphObject parentObject, RestoreContext restoreCtx);

        Task DeleteAsync(string childPath, GraphObject parenLiveObject, RestoreContext restoreCtx);

        ContainedObject GetContainedInfo(string objectPath);
    }
}
