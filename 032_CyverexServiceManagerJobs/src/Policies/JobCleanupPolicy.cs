/*
 * Before an entity is deleted, stops the job or job instance behind it. The factory is first asked
 * for a rule-type manager for the entity type. If one is found, the job keyed by the path's last
 * key is stopped. Otherwise an instance-type manager is looked up and that instance is stopped
 * instead. When neither lookup finds a manager, nothing happens.
 */
namespace Cyverex.ServiceManager.Jobs.Policies
{
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Policy.Contracts;
    using log4net;
    using System;
    using System.Threading.Tasks;

    internal sealed class JobCleanupPolicy : Policy
    {
        private readonly IJobManagerFactory jobManagerFactory;

        public JobCleanupPolicy(ILog logger,
            IJobManagerFactory jobManagerFactory)
                : base(logger, PolicyType.Interceptor, BuiltinPolicyId.JobCleanup)
        {
            this.jobManagerFactory = jobManagerFactory;
        }

        public override async Task PreDeleteAsync(DeleteRequest request)
        {
            // The rule-type lookup comes first, so an entity type known to both lookups only ever
            // has its job stopped.
            var manager = this.jobManagerFactory.GetByRuleType(request.EntityType);

            if (manager != null)
            {
                try
                {
                    await manager.StopJobAsync(request.Path.LastKey);
                }
                catch (Exception e)
                {
                    // The exception is logged and swallowed, so a job that cannot be stopped does
                    // not block the delete.
                    this.logger.Warn($"Unable to stop a job {request.Path}", e);
                }
            }
            else
            {
                manager = this.jobManagerFactory.GetByInstanceType(request.EntityType);

                if (manager != null)
                {
                    try
                    {
                        await manager.StopJobInstanceAsync(request.Path.LastKey);
                    }
                    catch (Exception e)
                    {
                        // As above, a failed stop is only logged and the delete goes on.
                        this.logger.Warn($"Unable to stop a job instance {request.Path}", e);
                    }
                }
            }
        }
    }
}
