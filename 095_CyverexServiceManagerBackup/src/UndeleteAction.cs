/*
 * Job action for undelete jobs: it requires the job context to carry an undeleteActionConfig and
 * then completes immediately with a null action result.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;

namespace Cyverex.ServiceManager.Backup;

public sealed class UndeleteAction : IJobAction
{
    #region Variables

    private readonly IUndeleteService undeleteService;

    #endregion

    public UndeleteAction(IUndeleteService undeleteService)
    {
        this.undeleteService = undeleteService;
    }

    #region Methods

    public Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
        // EnsureArg.IsNotNull throws ArgumentNullException when the config is missing, so such a
        // job fails here before any result is produced.
        EnsureArg.IsNotNull(context.GetConfig<undeleteActionConfig>());

        // Task.FromResult returns an already completed task, so the method needs no async keyword.
        return Task.FromResult<actionResult>(null);
    }

    #endregion
}
