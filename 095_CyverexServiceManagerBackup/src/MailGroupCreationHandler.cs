using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Class handling the process of creating a new mail group object.
    /// </summary>
    public class MailGroupCreationHandler : DefaultCreationHandler
    {
        private readonly IExchangeHelper exchangeHelper;

        /// <summary>
        /// Creates an instance of the MailGroupCreationHandler.
        /// </summary>
        /// <param name="logger">The logger to use.</param>
        /// <param name="entityAdapter">The EntityAdapter service.</param>
        /// <param name="requestService">The request service in use.</param>
        /// <param name="lastStateWriter">The last state writer service in use.</param>
        /// <param name="lastStateReader">The last state reader service in use.</param>
        public MailGroupCreationHandler(ILiveEntityReader liveEntityReader, IEntityAdapter entityAdapter, IRequestService requestService, ILastStateWriter lastStateWriter, ILastStateReader lastStateReader, IExchangeHelper exchangeHelper, IRestoreTracker restoreTracker, ILog logger) 
            : base(liveEntityReader, entityAdapter, requestService, lastStateWriter, lastStateReader, restoreTracker, logger)
        {
            this.exchangeHelper = exchangeHelper;
        }

        /// <inheritdoc/>
        public override async Task<ProtectedObject> CreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
        {
            // Returning null hands the target to the next handler. Callers must treat null as "not
            // handled", not as a failure.
            if(!exchangeHelper.IsMailGroup(target.LastState))
            {
                // We let the next handler to do the work
                return null;
            }

            var result = await base.CreateAsync(target, entityUpdate, context);

            var name = target.LastState.GetObjectName() ?? target.LastState.Get<string>("displayName");

            // The wait can return null if the new group disappears or cannot be seen yet. That
            // case only produces a warning and does not fail the restore.
            GraphObject created = entityAdapter.AdaptEntity(await this.exchangeHelper.WaitAsync(result.Live, context.ActionContext.CancellationToken), true);

            if (created == null)
            {
                // Someone managed to delete the restored object right after its creation, which is possible with native synchronization delay.
                var isSecurity = target.LastState.Get<bool>("securityEnabled");

                logger.Error($"The created object {result.Live} is not accessible yet.");

                // The warning text depends on securityEnabled: security-enabled groups get the
                // mail group message, and other groups get the distribution list message.
                if (isSecurity)
                {
                    await context.ActionContext.Messages.ReportWarningAsync(Messages.Restore_MailGroupNotReplicated, name);
                }
                else
                {
                    await context.ActionContext.Messages.ReportWarningAsync(Messages.Restore_DistributionListNotReplicated, name);
                }
                
            }
            else 
            {
                // Since we rely on ObjectId we can lost the delete synchronization, since
                // when we do pre-check the object still exists in AzAD if not DirectorySynchronizationEnabled
                // to work around this, we check if the group is not being replicated to AzAD
                // we try to get the group from EXO API and compare properties (doesn't work if it's a user group, use AzAD for that)

                TimeSpan pingTimeout = TimeSpan.FromMilliseconds(1000);
                // The loop stops early only after 11 successful reads, since the counter is tested
                // before it is decremented (10 down to 0, then -1). Reads that find nothing do not
                // reset the counter.
                int successRetrievalAttempts = 10;

                // At most 30 passes of about 1s each, plus a ping timeout of up to 1s per pass, so
                // the poll takes at most about a minute. Running out of passes is not treated as
                // an error.
                for (int attempt = 0; attempt < 30; attempt++) 
                {
                    if (entityAdapter.AdaptEntity(await this.exchangeHelper.WaitAsync(result.Live, context.ActionContext.CancellationToken, pingTimeout), true) == null) 
                    {
                        logger.Warn($"The created EXO group {name} is not replicated to AzAD yet. Sucess attempts left: {successRetrievalAttempts} Attempt: {attempt}");
                    }  
                    else 
                    {
                        if (successRetrievalAttempts-- <= 0) 
                        {
                            break;
                        }
                        
                        logger.Info($"The created EXO group {name} has been retrieved from AzAD. Sucess attempts left: {successRetrievalAttempts} Attempt: {attempt}");
                    }

                    // This delay does not observe the cancellation token, so a cancelled job can
                    // still wait up to about a second per remaining pass.
                    await Task.Delay(1000);
                }
            }

            // If the earlier wait returned null, the live object from the base creation is used
            // instead.
            return new ProtectedObject(created ?? result.Live, result.LastState, ObjectAccessResult.Recreated);
        }
    }
}
