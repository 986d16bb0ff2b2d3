/*
 * Supplies the one history root object through the base singleton provider under the name
 * "history". CreateInstance builds it with a fixed well-known id and the built-in flag set, and
 * returns it as a singletonEntity.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;

namespace Cyverex.ServiceManager.Backup;

public class HistoryRootProvider : BaseSingletonProvider
{
    public HistoryRootProvider()
        :base("history", CreateInstance())
    {
    }

    private static singletonEntity CreateInstance()
    {
        var val = new historyRoot()
        {
            id = WellKnownId.BackupRoot.ToString(),
            objectName = "history",
            builtIn =  true,
            objectType = "cyverex.graph.historyRoot"
        };
        return val;
    }
}
