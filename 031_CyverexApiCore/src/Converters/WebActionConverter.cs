/*
 * Converts a web action between the graph model webAction and the admin-side PSQueryPolicyRule. It
 * carries the admin unit id, five command lists, three settings blocks, form ids, form overrides
 * and the web form definition. The two directions are not symmetric for settings. The admin
 * direction uses ConvertExtSetVals. The graph direction uses ConvertExtSetValsSettings, which also
 * receives the converter context and a rule GUID chosen from the template id or the rule's own id.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.Api.Core.Contracts.Converters;
using System;

namespace Cyverex.Api.Core.Converters
{
    using Model = Cyverex.Api.OData.Admin.Contracts.Model;

    internal sealed class WebActionConverter : RuleConverter<PSQueryPolicyRule, Model.webAction>
    {
        protected override PSQueryPolicyRule CreateAdminInstance()
        {
            return new PSQueryPolicyRule();
        }
        protected override Model.webAction CreateGraphInstance()
        {
            return new Model.webAction();
        }

        protected override void ConvertToAdminObject(PSQueryPolicyRule adminObject, Model.webAction graphObject)
        {
            base.ConvertToAdminObject(adminObject, graphObject);

            adminObject.Type = RuleTypeHandleEnum.WebAction; 
            // A null, empty or whitespace-only id becomes null. Any other value must parse as a
            // GUID, or Guid.Parse throws.
            adminObject.AdminUnitId = string.IsNullOrWhiteSpace(graphObject.AdminUnitId)?null :(Guid?) Guid.Parse(graphObject.AdminUnitId);
            adminObject.QueryCommands = graphObject.QueryCommands.ConvertCommands();
            adminObject.PreCommands = graphObject.PreCommands.ConvertCommands();
            adminObject.ActionCommands = graphObject.ActionCommands.ConvertCommands();
            adminObject.PostCommands = graphObject.PostCommands.ConvertCommands();
            adminObject.RelatedRulesToRun = graphObject.RelatedRulesToRun.ConvertCommands();
            adminObject.QueryVarVals = graphObject.QuerySettings.ConvertExtSetVals();
            adminObject.ActionVarVals = graphObject.ActionSettings.ConvertExtSetVals();
            adminObject.OutputVarVals = graphObject.OutputSettings.ConvertExtSetVals();       
            adminObject.FormId = graphObject.FormIDs.ConvertFormId();
            adminObject.FormOverrides = graphObject.FormSettingOverride.ConvertFormOverrides();
            adminObject.WebFormDefinition = graphObject.WebFormDefinition.ConvertWebFormDefinition();

        }

        protected override void ConvertToGraphObject(Model.webAction graphObject, PSQueryPolicyRule adminObject, IConverterContext convertContext)
        {
            base.ConvertToGraphObject(graphObject, adminObject, convertContext);

            // A null admin unit id stays null. Otherwise it is written in Guid's default
            // hyphenated string form.
            graphObject.AdminUnitId=adminObject.AdminUnitId?.ToString();
            graphObject.QueryCommands = adminObject.QueryCommands.ConvertCommands();
            graphObject.PreCommands = adminObject.PreCommands.ConvertCommands();
            graphObject.ActionCommands = adminObject.ActionCommands.ConvertCommands();
            graphObject.PostCommands = adminObject.PostCommands.ConvertCommands();
            graphObject.RelatedRulesToRun = adminObject.RelatedRulesToRun.ConvertCommands();

            // Chooses the id passed to the settings conversion. A rule created from a template
            // uses the template's id, and any other rule uses its own id. Example: if
            // SourceTemplateRuleId is Guid.Empty and RuleId is R, then R is used.
            Guid graphId = Guid.Empty;
            if (adminObject.SourceTemplateRuleId != Guid.Empty)
            {
                graphId = adminObject.SourceTemplateRuleId;
            }
            else
            {
                graphId = adminObject.RuleId;
            }

            // The same context and id go to all three settings blocks, so query, action and output
            // settings resolve against one rule.
            graphObject.QuerySettings= adminObject.QueryVarVals.ConvertExtSetValsSettings(convertContext, graphId);
            graphObject.ActionSettings = adminObject.ActionVarVals.ConvertExtSetValsSettings(convertContext, graphId);
            graphObject.OutputSettings = adminObject.OutputVarVals.ConvertExtSetValsSettings(convertContext, graphId);
      
            graphObject.FormIDs = adminObject.FormId.ConvertFormId();
            // Form overrides and the web form definition have no settings context and are mapped
            // the same way in both directions.
            graphObject.FormSettingOverride = adminObject.FormOverrides.ConvertFormOverrides();
            graphObject.WebFormDefinition = adminObject.WebFormDefinition.ConvertWebFormDefinition();

        }
    }
}
