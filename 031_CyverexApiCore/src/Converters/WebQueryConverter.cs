/*
 * Converts a web query between the graph model webQuery and the admin-side PSQueryPolicyRule. It
 * follows the same pattern as WebActionConverter with fewer fields: query and pre commands, query
 * settings, admin unit id, form ids, form overrides and the web form definition. The graph
 * direction uses ConvertExtSetValsSettings with the converter context and a rule GUID. That GUID
 * is the template id when one is set, and the rule's own id otherwise.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.Api.Core.Contracts.Converters;
using System;

namespace Cyverex.Api.Core.Converters
{
    using Model = Cyverex.Api.OData.Admin.Contracts.Model;

    internal class WebQueryConverter<TAdminObject, TGraphObject> : RuleConverter<PSQueryPolicyRule, Model.webQuery>
        where TAdminObject : PSQueryPolicyRule
        where TGraphObject : Model.webQuery
    {
        protected override PSQueryPolicyRule CreateAdminInstance()
        {
            return new PSQueryPolicyRule();
        }
        protected override Model.webQuery CreateGraphInstance()
        {
            return new Model.webQuery();
        }

        protected override void ConvertToAdminObject(PSQueryPolicyRule adminObject, Model.webQuery graphObject)
        {
            base.ConvertToAdminObject(adminObject, graphObject);

            // The WebQuery handle type is fixed here and is not read back in the graph direction.
            adminObject.Type = RuleTypeHandleEnum.WebQuery;            
            adminObject.QueryCommands = graphObject.QueryCommands.ConvertCommands();
            adminObject.PreCommands = graphObject.PreCommands.ConvertCommands();                
            adminObject.QueryVarVals = graphObject.QuerySettings.ConvertExtSetVals();
            // Whitespace or null yields no admin unit. Any other string must be a valid GUID, or
            // Guid.Parse throws.
            adminObject.AdminUnitId = string.IsNullOrWhiteSpace(graphObject.AdminUnitId)?null : (Nullable<Guid>)Guid.Parse(graphObject.AdminUnitId);
            adminObject.FormId = graphObject.FormIDs.ConvertFormId();
            adminObject.FormOverrides = graphObject.FormSettingOverride.ConvertFormOverrides();
            adminObject.WebFormDefinition = graphObject.WebFormDefinition.ConvertWebFormDefinition();
        }

        protected override void ConvertToGraphObject(Model.webQuery graphObject, PSQueryPolicyRule adminObject, IConverterContext convertContext)
        {
            base.ConvertToGraphObject(graphObject, adminObject, convertContext);

            graphObject.AdminUnitId=adminObject.AdminUnitId?.ToString();
            graphObject.QueryCommands = adminObject.QueryCommands.ConvertCommands();
            graphObject.PreCommands = adminObject.PreCommands.ConvertCommands();
            // Guid.Empty means no template, so the rule's own RuleId is used instead. Example: a
            // rule copied from template T sends T.
            Guid graphId = Guid.Empty;
            if(adminObject.SourceTemplateRuleId!=Guid.Empty)
            {
                graphId = adminObject.SourceTemplateRuleId;
            }
            else
            {
                graphId = adminObject.RuleId;
            }
            // Only the query settings need the context and id. The form fields below convert
            // without them.
            graphObject.QuerySettings = adminObject.QueryVarVals.ConvertExtSetValsSettings(convertContext, graphId);
            graphObject.FormIDs = adminObject.FormId.ConvertFormId();
            graphObject.FormSettingOverride = adminObject.FormOverrides.ConvertFormOverrides();
            graphObject.WebFormDefinition = adminObject.WebFormDefinition.ConvertWebFormDefinition();
        }
    }
}
