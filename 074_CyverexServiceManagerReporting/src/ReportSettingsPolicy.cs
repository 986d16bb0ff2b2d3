/*
 * Post-phase policy that guards updates to the single report settings record: before the update
 * the settings service validates the new item, and after it the service reloads its settings. Both
 * hooks act only on update requests whose entity type is component or reporting settings and whose
 * last key matches the fixed settings id, and any other request passes through unchanged.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Reporting
{
    internal sealed class ReportSettingsPolicy : Policy.Contracts.Policy
    {
        private const string ReportSettingsId = "44AEB08D-1887-4C9B-8548-CA4A24C191CF";

        private readonly IEdmEntityType componentSettingType;
        private readonly IEdmEntityType reportingSettingType;
        private readonly ISettingsService settingsService;

        public ReportSettingsPolicy(ILog logger, ISchema schema, ISettingsService settingsService) : base(logger, PolicyType.Post, BuiltinPolicyId.ReportSettings)
        {
            this.settingsService = settingsService;

            componentSettingType = schema.GetEntityType("cyverex.graph.componentSettings");
            reportingSettingType = schema.GetEntityType("cyverex.graph.reportingSettings");
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (IsSettingsRequest(request) && request is UpdateEntityRequest updateRequest)
            {
                var graphObject = updateRequest.Item;

                // Any exception thrown by validation propagates out of this hook.
                await settingsService.ValidateUpdateAsync(graphObject);

                return;
            }
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            if (IsSettingsRequest(request) && request is UpdateEntityRequest)
            {
                await settingsService.ReloadAsync();

                return;
            }
        }

        private bool IsSettingsRequest(Request request)
        {
            // The entity types are compared by reference against those resolved from the schema in
            // the constructor, so both must come from the same schema instance.
            return (request.EntityType == componentSettingType || request.EntityType == reportingSettingType)
                   && request.Path.LastKey.IsIdEqual(ReportSettingsId);
        }
    }
}
