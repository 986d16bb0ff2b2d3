/*
 * Runs a backup job's diff step by reading the diff action configuration from the job context and
 * passing it, with the context, to the injected difference service. The service's result is
 * returned unchanged as the action result.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using log4net;
using System;
using System.Threading.Tasks;
using c = Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public sealed class DiffAction : IJobAction
    {
        #region Private Fields

        private readonly IDifferenceService differenceService;

        #endregion Private Fields

        #region Public Constructors

        public DiffAction(
                IDifferenceService differenceService
                )
        {
            this.differenceService = differenceService;
        }

        #endregion Public Constructors

        #region Public Methods

        public async Task<c.Jobs.actionResult> ExecuteAsync(IJobActionContext context)
        {
            var c = context.GetConfig<diffActionConfig>();
            // Throws ArgumentNullException when the context has no diff configuration, so the
            // difference service is never called without one.
            EnsureArg.IsNotNull(c);

            return await this.differenceService.CreateDiffAsync(context, c);
        }

        #endregion Public Methods
    }
}
