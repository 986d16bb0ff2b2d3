using Hangfire.States;
using Hangfire.Storage;

namespace Cyverex.ServiceManager.Jobs
{
    /// <summary>
    /// Global Hangfire filter: logs when a finished run is handed to storage expiration, so its
    /// native record (read by job monitoring) is gone after the expiration timeout.
    /// </summary>
    internal class ExpirationFilter : IApplyStateFilter
    {
        internal static log4net.ILog InnerLogger { get; set; }

        public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            if (context.NewState.IsFinal)
            {
                InnerLogger?.Debug($"Job {context.BackgroundJob.Id} is {context.NewState.Name}, expires in {context.JobExpirationTimeout}");
            }
        }

        public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
        }
    }
}
