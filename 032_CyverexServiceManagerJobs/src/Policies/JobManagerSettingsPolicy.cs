/*
 * Validates and applies edits to the job manager settings entity with one fixed id. Before an
 * update, the stored settings are read straight from storage. Each submitted field is
 * range-checked where a rule exists and copied onto that copy, and the merged result must keep the
 * retry delay no greater than the retry period. The copy is not written back here. After the
 * update, the stored settings are read again and passed to the settings service to reconfigure.
 * Errors are BadRequestExceptions whose messages name fields by display name.
 */
namespace Cyverex.ServiceManager.Jobs.Policies
{
    using System.Threading.Tasks;
    using Cyverex.ServiceManager.Common.Contracts.Exceptions;
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Policy.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
    using log4net;
    using Microsoft.OData.Edm;
    using Cyverex.ServiceManager.Resources;

    public sealed class JobManagerSettingsPolicy : Policy
    {
        /// <summary>
        /// Either this type or componentSettingType is accepted as the target of a settings
        /// request.
        /// </summary>
        private readonly IEdmEntityType jobSettingType;
        private readonly IEdmEntityType componentSettingType;
        private readonly IRequestService requestService;
        private readonly IJobSettingsService settingsService;
        private readonly IAnnotationHelper annotationHelper;

        public JobManagerSettingsPolicy(ILog logger,
            ISchema schema,
            IAnnotationHelper annotationHelper,
            IJobSettingsService settingsService,
            IRequestService requestService)
                : base(logger, PolicyType.Interceptor, BuiltinPolicyId.JobManagerSettings)
        {
            this.requestService = requestService;
            this.settingsService = settingsService;
            this.annotationHelper = annotationHelper;
            this.componentSettingType = schema.GetEntityType("cyverex.graph.componentSettings");
            this.jobSettingType = schema.GetEntityType("cyverex.graph.jobManagerSettings");
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (this.IsJobSettingsRequest(request))
            {
                if (request is UpdateEntityRequest updated)
                {
                    // Merging onto the stored copy lets the cross-field check see the final state.
                    // For example, stored delay 10 and period 30, with a request that sets only
                    // period to 5, merges to delay 10 > period 5, which is rejected.
                    var setting = await this.requestService.TryGetAsync<jobManagerSettings>(GraphPath.Build(GraphPath.ServiceSettings, "F6C272E4-75A2-40DB-A083-EF1A845FAD29"), flow: ExecutionFlow.ForceStorageOnly);

                    foreach (var settingField in updated.Item.Properties)
                    {
                        // Ranges are inclusive: 0 to 60 for the delay and 0 to 1440 for the
                        // period. Each check runs before the value is merged.
                        if (settingField.Key == "continuousJobsFailureRetryDelay")
                        {
                            ValidateIntValue(settingField.Value, 0, 60, this.annotationHelper.GetDisplayName("cyverex.graph.jobManagerSettings", "continuousJobsFailureRetryDelay"));
                        }

                        if (settingField.Key == "continuousJobsFailureRetryPeriod")
                        {
                            ValidateIntValue(settingField.Value, 0, 1440, this.annotationHelper.GetDisplayName("cyverex.graph.jobManagerSettings", "continuousJobsFailureRetryPeriod"));
                        }

                        if (settingField.Key == "workersPerCore")
                        {
                            // The worker limits have a floor of 16: 16 to 128 per core here, and
                            // 16 to 512 for maxWorkers below.
                            ValidateIntValue(settingField.Value, 16, 128, this.annotationHelper.GetDisplayName("cyverex.graph.jobManagerSettings", "workersPerCore"));
                        }

                        if (settingField.Key == "maxWorkers")
                        {
                            ValidateIntValue(settingField.Value, 16, 512, this.annotationHelper.GetDisplayName("cyverex.graph.jobManagerSettings", "maxWorkers"));
                        }

                        // Every submitted field is copied, including fields that have no range
                        // rule.
                        setting.Set(settingField.Key, settingField.Value);
                    }

                    // Both values are compared after the merge, so stored values count when only
                    // one of them was submitted.
                    if (setting.continuousJobsFailureRetryDelay > setting.continuousJobsFailureRetryPeriod)
                    {
                        throw new BadRequestException(string.Format(Errors.Job_IncorrectRetryValues, this.annotationHelper.GetDisplayName("cyverex.graph.jobManagerSettings", "continuousJobsFailureRetryPeriod"), this.annotationHelper.GetDisplayName("cyverex.graph.jobManagerSettings", "continuousJobsFailureRetryDelay")));
                    }
                }
            }
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            if (this.IsJobSettingsRequest(request) && request is UpdateEntityRequest updated)
            {
                // The stored settings are read back after the update, so reconfiguration uses what
                // was persisted, not the request payload.
                var setting = await this.requestService.TryGetAsync<jobManagerSettings>(GraphPath.Build(GraphPath.ServiceSettings, "F6C272E4-75A2-40DB-A083-EF1A845FAD29"), flow: ExecutionFlow.ForceStorageOnly);

                await this.settingsService.ReconfigureAsync(setting);
            }
        }

        private bool IsJobSettingsRequest(Request request)
        {
            //this is simplified version and will allows modification of any job settings in any possible way
            return (request.EntityType == this.componentSettingType || request.EntityType == this.jobSettingType) && request.Path.LastKey.IsIdEqual("F6C272E4-75A2-40DB-A083-EF1A845FAD29");
        }

        private static void ValidateIntValue(object value, int minValue, int maxValue, string propName)
        {
            // Anything not boxed as an int, such as null or a string, becomes -1, which is below
            // every minimum used here and is rejected.
            int intValue = (value is int) ? (int)value : -1;
            // The bounds are inclusive. For example, maxWorkers 512 passes and 513 fails.
            if (intValue == -1 || intValue < minValue || intValue > maxValue)
            {
                throw new BadRequestException(string.Format(Errors.Job_IncorrectIntSettingValue, propName, minValue, maxValue));
            }
        }
    }
}
