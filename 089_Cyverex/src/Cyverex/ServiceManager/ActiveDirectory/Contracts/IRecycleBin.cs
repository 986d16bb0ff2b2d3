/*
 * Handles recycle bin request paths: it tests whether a path is the root, builds a GraphObject of
 * properties for a path, and runs action requests.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    public interface IRecycleBin
    {
        bool IsRoot(IRequestPath path);

        GraphObject GetProps(IRequestPath path);

        Task RunActionAsync(ActionRequest request);
    }
}
