/*
 * Supplies the one change-audit root object through the base singleton provider under the name
 * "changeAudit". CreateInstance builds it before the constructor body runs, with a fixed
 * well-known id and the built-in flag set, and the logger is only stored.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using log4net;

namespace Cyverex.ServiceManager.Backup;

public class ChangeAuditProvider : BaseSingletonProvider
{
    private readonly ILog logger;

    public ChangeAuditProvider(ILog logger) 
        :base("changeAudit", CreateInstance())
    {
        this.logger = logger;
    }

    private static changeAuditRoot CreateInstance()
    {
        var val = new changeAuditRoot()
        {
            id = WellKnownId.ChangeAuditRoot.ToString(),
            objectName = "changeAudit",
            builtIn = true,
            objectType = "cyverex.graph.changeAuditRoot"
        };
        return val;
    }
}
