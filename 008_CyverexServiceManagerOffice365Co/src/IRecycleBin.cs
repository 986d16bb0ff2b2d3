/*
 * Handles recycle-bin paths: tells whether a path is its root, returns properties for a path, and
 * runs action requests.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IRecycleBin
{
	bool IsRoot(IRequestPath path);
	GraphObject GetProps(IRequestPath path);
	Task RunActionAsync(ActionRequest request);
}
