using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management;

public partial class StorageMgmtInitTask
{
    /// <summary>
    /// The storage record of the configuration database, or null when none was created yet.
    /// </summary>
    private async Task<databaseStorage> GetConfigStorageAsync()
    {
        var items = await requestService.SearchAllAsync<databaseStorage>($"{GraphPath.Storages}/cyverex.graph.databaseStorage", flow: ExecutionFlow.System);

        return items?.FirstOrDefault();
    }
}
