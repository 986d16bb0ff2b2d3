/*
 * Job action that asks the object location service for its location dependencies and then reports
 * success. It takes its configuration type from the base class, and execution returns an
 * already-completed task.
 */
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public sealed class ObjectLocationAction : JobActionBase<objectLocationActionConfig>
    {
        private readonly IObjectLocationService objectLocationService;
        private readonly IRequestService requestService;

        public ObjectLocationAction(
            IObjectLocationService objectLocationService,
            IRequestService requestService,
            ILog logger) : base(logger)
        {
            this.objectLocationService = objectLocationService;
            this.requestService = requestService;
        }

        /// <summary>
        /// The dependency call runs synchronously and its result is discarded. If it throws, the
        /// exception propagates out of this method before any result is allocated, so success is
        /// reported only after the call has returned normally.
        /// </summary>
        protected override Task<actionResult> SafeExecuteAsync(objectLocationActionConfig actionConfig, IJobActionContext context)
        {
            objectLocationService.GetLocationDependencies();
            return Task.FromResult<actionResult>(context.AllocateResult<commonActionResult>(executionResult.success, true, false, null));
        }
    }
}
