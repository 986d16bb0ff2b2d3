/*
 * Resolves an initiator object either from a request path or from a system id plus initiator id,
 * name and optional type.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IInitiatorLookupService
    {
        Task<GraphObject> LookupAsync(IRequestPath path);
        Task<GraphObject> LookupAsync(string systemId, string initiatorId, string initiatorName, string initiatorType = null);
    }
}
