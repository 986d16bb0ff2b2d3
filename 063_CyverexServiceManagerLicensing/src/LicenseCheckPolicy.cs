/*
 * Gates writes and non-function actions behind a license check, and clears the license checker's
 * state after writes to counters or subscriptions. The create, modify, delete and non-function
 * action pre-hooks all go through ValidateAsync, which asks the annotation service to validate
 * only requests flagged as external. Requests not flagged as external pass without a check. The
 * matching post-hooks go through ResetAsync, which calls Reset only when the request targets one
 * of three entity types resolved from the schema in the constructor.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Licensing
{
    internal sealed class LicenseCheckPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType subscriptionType;
        private readonly IEdmEntityType baseCounterType;
        private readonly IEdmEntityType licenseCounterType;
        private readonly ILicenseAnnotationService licenseCheck;

        public LicenseCheckPolicy(ILog logger, ILicenseAnnotationService licenseCheck, ISchema schema) : base(logger, PolicyType.Policy, BuiltinPolicyId.LicenseCheck, true)
        {
            this.licenseCheck = licenseCheck;
            // Resolved once here so that ResetAsync can compare them against each request's entity
            // type with ==.
            this.subscriptionType = schema.GetEntityType("cyverex.graph.subscription");
            this.baseCounterType = schema.GetEntityType("cyverex.graph.statisticsCounter");
            this.licenseCounterType = schema.GetEntityType("cyverex.graph.licenseCounter");
        }
        public override Task PreModifyAsync(ModifyRequest request)
        {
            return ValidateAsync(request);
        }
        public override Task PreCreateAsync(CreateRequest request)
        {
            return ValidateAsync(request);
        }
        
        public override Task PreDeleteAsync(DeleteRequest request)
        {
            return ValidateAsync(request);
        }
        public override Task PreExecuteAsync(ActionRequest request)
        {
            // Function calls are let through unchecked; only actions are validated.
            if (request.IsFunction)
            {
                return Task.CompletedTask;
            }
            return ValidateAsync(request);
        }
        
        public override Task PostModifyAsync(ModifyRequest request)
        {
            return ResetAsync(request);
        }

        public override Task PostCreateAsync(CreateRequest request)
        {
            return ResetAsync(request);
        }
        public override Task PostDeleteAsync(DeleteRequest request)
        {
            return ResetAsync(request);
        }
        private Task ValidateAsync(Request request)
        {
            // Only requests flagged as external are validated, so other requests never reach the
            // license service.
            if (request.IsExternal)
            {
                return this.licenseCheck.ValidateRequestAsync(request);
            }
            return Task.CompletedTask;
        }
        private Task ResetAsync(Request request)
        {
            // Other entity types leave the checker's state as it is; the post-hook still completes
            // successfully.
            if (request.EntityType == licenseCounterType
                || request.EntityType == baseCounterType
                || request.EntityType == subscriptionType)
            {
                licenseCheck.Reset();
            }
            return Task.CompletedTask;
        }
    }
}
