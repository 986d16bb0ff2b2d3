using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Class handling the process of creating a new service principal.
    /// </summary>
    public class ServicePrincipalCreationHandler : DefaultCreationHandler
    {
        /// <summary>
        /// Creates an instance of the ServicePrincipalCreationHandler.
        /// </summary>
        /// <param name="logger">The logger to use.</param>
        /// <param name="entityAdapter">The EntityAdapter service.</param>
        /// <param name="requestService">The request service in use.</param>
        /// <param name="lastStateWriter">The last state writer service in use.</param>
        /// <param name="lastStateReader">The last state reader service in use.</param>
        public ServicePrincipalCreationHandler(
            ILiveEntityReader liveEntityReader, 
            IEntityAdapter entityAdapter,
            IRequestService requestService,
            ILastStateWriter lastStateWriter,
            ILastStateReader lastStateReader,
            IRestoreTracker restoreTracker, 
            ILog logger)
            : base(liveEntityReader, entityAdapter, requestService, lastStateWriter, lastStateReader, restoreTracker, logger)
        {
        }

        /// <inheritdoc/>
        public override async Task<ProtectedObject> CreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
        {
            if (!target.LastState.IsObjectType("microsoft.graph.servicePrincipal"))
            {
                // We let the next handler to do the work
                return null;
            }

            // Only appId is sent in the patch, and the stored patch's other properties are
            // dropped. The value from the platform patch takes precedence over the stored one.
            var artificialPatch = new GraphObject();
            // Create with appId instead of Id (since fails with Id=0000000)
            var value = entityUpdate.PlatformPatch.Get("appId") ?? target.LastState.Get("appId");

            artificialPatch.Set("appId", value);

            logger.Info($"Creating principal for appId {value}: {target.LastState}");

            // LockedCreateAsync is called directly so that the base CreateAsync override does not
            // replace this patch with entityUpdate.PlatformPatch.
            return await LockedCreateAsync(target, artificialPatch, context);
        }
    }
}
