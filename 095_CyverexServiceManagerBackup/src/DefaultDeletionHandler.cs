using System.Net;
using System.Threading.Tasks;

using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using log4net;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Class handling the process of deleting an object deleted during a reconciliation.
    /// </summary>
    public class DefaultDeletionHandler : IDeletionHandler
    {
        private readonly Contracts.IHybridService hybridService;
        private readonly IManagementSystems managementSystems;
        private readonly IAzureSyncRunner azureSync;
        private readonly IRequestService requestService;
        private readonly IRestoreTracker tracker;
        private readonly ILog logger;

        /// <summary>
        /// Creates an instance of the <see cref="DefaultDeletionHandler"/> class.
        /// </summary>
        /// <param name="logger">The logger to use.</param>
        /// <param name="hybridService">The hybrid service to use.</param>
        /// <param name="azureSync">The runner to use for syncing.</param>
        /// <param name="requestService">The internall graph request service.</param>
        /// <param name="managementSystems">The management system provider.</param>
        public DefaultDeletionHandler(
            ILog logger,
            Contracts.IHybridService hybridService,
            IAzureSyncRunner azureSync,
            IRequestService requestService,
            IRestoreTracker tracker,
            IManagementSystems managementSystems)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.hybridService = hybridService;
            this.azureSync = azureSync;
            this.managementSystems = managementSystems;
            this.tracker = tracker;
        }

        #region iDeletionHandler Members

        /// <inheritdoc/>
        public Task<bool> IsResponsibleAsync(GraphObject storedObject, RestoreContext restoreCtxs)
        {
            // Always true for now.
            return Task.FromResult(true);
        }

        /// <inheritdoc/>
        public async Task DeleteObjectAsync(GraphObject storedObject, RestoreContext restoreContext)
        {
            // Cancellation is checked before anything is reported or deleted.
            restoreContext.ActionContext.ThrowIfCancellationRequested();

            // Cloud-only objects are deleted at their own path. Synchronized objects are deleted
            // in the on-premises directory instead.
            if (!storedObject.IsSynced())
            {
                await restoreContext.ActionContext.Messages.ReportAsync(Messages.Jobs_Deleting, storedObject.GetObjectName(), storedObject.GetObjectType());
                var result = await this.DeleteAsync(storedObject.GetOriginalPath(), restoreContext);
                if (result)
                {
                    await restoreContext.ReportDeletedAsync(new RestoreReportItem(storedObject, false));
                }
                return;
            }

            // The report and the delete then use the on-premises object, and the report item is
            // flagged true to mark it as synced.
            var onPremObject = await this.hybridService.FindLiveOnPremObjectAsync(storedObject);

            await restoreContext.ActionContext.Messages.ReportAsync(Messages.Jobs_Deleting, onPremObject.GetObjectName(), onPremObject.GetObjectType());

            var isDone = await this.DeleteAsync(onPremObject.GetOriginalPath(), restoreContext);
            if (isDone)
            {
                await restoreContext.ReportDeletedAsync(new RestoreReportItem(onPremObject, true));
            }
        }

        /// <summary>
        /// Execute delta sync
        /// </summary>
        /// <param name="onPremPath"></param>
        /// <param name="restoreContext"></param>
        /// <returns></returns>
        private async Task RunDeltaSyncPolicyAsync(string onPremPath, RestoreContext restoreContext)
        {
            // The domain is resolved from the on-premises path, and only that domain's sync is
            // started.
            await restoreContext.ActionContext.Messages.ReportAsync(Messages.Jobs_RunningAzureDelta, severity.debug);

            var domainId = await managementSystems.GetSystemIdAsync(onPremPath);

            await azureSync.StartDomainSyncAsync(new[] { domainId});
        }

        #endregion

        /// <summary>
        /// Deletes an object in platform.
        /// </summary>
        /// <param name="path">The path of the object to delete.</param>
        /// <param name="restoreContext">The jobs context.</param>
        /// <returns>
        /// <c>true</c>, if succeeded; otherwise <c>false</c>.
        /// </returns>
        private async Task<bool> DeleteAsync(string path, RestoreContext restoreContext)
        {
            try
            {
                // Returns true only when the tracker's delete does not throw. Status codes other
                // than NotFound propagate to the caller.
                await this.tracker.DeleteAsync(path, restoreContext);
                return true;

            }
            catch (StatusCodeException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // Object is already deleted by someone else.
                this.logger.Info($"Object {path} is already deleted: {ex.Message}");
                // A missing object yields false, so nothing is reported as deleted, but the job
                // continues.
                return false;
            }
        }
    }
}
