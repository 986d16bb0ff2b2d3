/*
 * Forwards job and job-record lifecycle events to the notification service after each request
 * completes. Job types match through IsEqualOrDerivedFrom, so derived job types are included,
 * while job records match only by exact type. Job creates and updates send the full entity, and
 * record creates send the created entity too. Record updates send only the submitted item. Deletes
 * notify only for jobs. Only UpdateEntityRequest modifications are considered.
 */
namespace Cyverex.ServiceManager.Jobs.Policies
{
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Policy.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using log4net;
    using Microsoft.OData.Edm;
    using System.Threading.Tasks;

    internal sealed class JobNotificationPolicy : Policy
    {
        private readonly IJobNotificationService notificationService;
        private readonly IEdmEntityType jobType;
        private readonly IEdmEntityType jobInstanceType;

        public JobNotificationPolicy(ILog logger, IJobNotificationService notificationService, ISchema schema)
            : base(logger, PolicyType.Interceptor, BuiltinPolicyId.JobNotification)
        {
            this.jobType = schema.GetEntityType("cyverex.graph.job");
            this.jobInstanceType = schema.GetEntityType("cyverex.graph.jobRecord");
            this.notificationService = notificationService;
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            // The job check comes first, so a type matched by both checks is treated as a job.
            if (request.EntityType.IsEqualOrDerivedFrom(this.jobType))
            {
                await this.notificationService.OnJobCreateAsync(request.CreatedEntity, request.EntityType);
            }
            else if (request.EntityType == this.jobInstanceType)
            {
                await this.notificationService.OnJobInstanceCreateAsync(request.CreatedEntity);
            }
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            if (request is UpdateEntityRequest updateReq)
            {
                if (updateReq.EntityType.IsEqualOrDerivedFrom(this.jobType))
                {
                    // The full updated entity is sent, not just the changed fields.
                    await this.notificationService.OnJobUpdateAsync(updateReq.UpdatedEntity, updateReq.Path.LastKey, request.EntityType);
                }
                else if (request.EntityType == this.jobInstanceType)
                {
                    // Only the submitted payload and the record's key are passed for record
                    // updates.
                    await this.notificationService.OnJobInstanceUpdateAsync(updateReq.Item, updateReq.Path.LastKey);
                }
            }
        }

        /// <summary>
        /// Deleting a job record sends no notification.
        /// </summary>
        public override async Task PostDeleteAsync(DeleteRequest request)
        {
            if (request.EntityType.IsEqualOrDerivedFrom(this.jobType))
            {
                await this.notificationService.OnJobDeleteAsync(request.Path.LastKey, request.EntityType);
            }
        }
    }
}
