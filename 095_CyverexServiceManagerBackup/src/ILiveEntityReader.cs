/*
 * Declares reads of live graph objects by string or request path, with Try variants whose
 * suppressAnyError defaults to true and an optional delta flag. It also declares bulk reads of
 * adapted items, either from a page reader or from paths with query options, both within a job
 * action context.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface ILiveEntityReader
    {
        Task<GraphObject> TryGetAsync(IRequestPath path, bool suppressAnyError = true, bool useDelta = false);

        Task<GraphObject> TryGetAsync(string path, bool suppressAnyError = true, bool useDelta = false);

        Task<GraphObject> GetAsync(string path, bool useDelta = false);

        Task<GraphObject> GetAsync(IRequestPath path, bool useDelta = false);

        Task<IEnumerable<GraphObject>> ReadAdaptedItemsAsync(IPageReader reader, bool strictSelection, IJobActionContext actionContext);

        Task<IEnumerable<GraphObject>> ReadAdaptedItemsAsync(IEnumerable<string> paths, IEnumerable<QueryOption> options, IJobActionContext actionContext);
    }
}
