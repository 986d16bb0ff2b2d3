/*
 * Converts automation rules between PSQueryPolicyRule and the graph automationRule by extending
 * RuleConverter. The factory overrides supply fresh instances. Each conversion override first lets
 * the base fill the fields that all rules share, then copies the rule type, the five command
 * lists, the three settings groups and the form data. Going to the graph, settings are converted
 * with the converter context and an owning rule id. The admin direction uses the context-free
 * settings helper.
 */
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Converters
{
    internal sealed class AutomationRuleConverter : RuleConverter<PSQueryPolicyRule, automationRule>
    {
        /// <summary>
        /// Supplies a new, empty admin rule for the conversion to fill.
        /// </summary>
        protected override PSQueryPolicyRule CreateAdminInstance()
        {
            return new PSQueryPolicyRule();
        }

        protected override automationRule CreateGraphInstance()
        {
            return new automationRule();
        }

        protected override void ConvertToAdminObject(PSQueryPolicyRule adminObject, automationRule graphObject)
        {
            // The base call runs first, so the shared rule fields are in place before the
            // automation-specific ones below are written. Type is assigned through PolicyRule so
            // that the write binds to that class's Type member.
            base.ConvertToAdminObject(adminObject, graphObject);

            ((PolicyRule)adminObject).Type = ODataToAdminConvertUtils.MapAutomationRuleType(graphObject.Type);

            // Each graph command list maps to the admin list of the same role, one to one.
            adminObject.QueryCommands = ODataToAdminConvertUtils.ConvertCommands(graphObject.QueryCommands);
            adminObject.PreCommands = ODataToAdminConvertUtils.ConvertCommands(graphObject.PreCommands);
            adminObject.ActionCommands = ODataToAdminConvertUtils.ConvertCommands(graphObject.ActionCommands);
            adminObject.PostCommands = ODataToAdminConvertUtils.ConvertCommands(graphObject.PostCommands);
            adminObject.RelatedRulesToRun = ODataToAdminConvertUtils.ConvertCommands(graphObject.RelatedRulesToRun);

            // The three graph settings groups map to the matching query, action and output
            // variable values.
            adminObject.QueryVarVals = ODataToAdminConvertUtils.ConvertExtSetVals(graphObject.QuerySettings);
            adminObject.ActionVarVals = ODataToAdminConvertUtils.ConvertExtSetVals(graphObject.ActionSettings);
            adminObject.OutputVarVals = ODataToAdminConvertUtils.ConvertExtSetVals(graphObject.OutputSettings);

            // FormIDs is read through baseRuleType, so the member declared on that base type is
            // the one used.
            adminObject.FormId = ODataToAdminConvertUtils.ConvertFormId(((baseRuleType)graphObject).FormIDs);
            adminObject.WebFormDefinition = ODataToAdminConvertUtils.ConvertWebFormDefinition(graphObject.WebFormDefinition);
        }

        protected override void ConvertToGraphObject(automationRule graphObject, PSQueryPolicyRule adminObject, IConverterContext convertContext)
        {
            base.ConvertToGraphObject(graphObject, adminObject, convertContext);

            // Viewing the rule as PolicyRule makes Type and the rule ids below resolve to that
            // class's members.
            PolicyRule policyRule = adminObject;

            graphObject.Type = AdminToODataConvertUtils.MapAutomationRuleType(policyRule.Type);

            graphObject.QueryCommands = AdminToODataConvertUtils.ConvertCommands(adminObject.QueryCommands);
            graphObject.PreCommands = AdminToODataConvertUtils.ConvertCommands(adminObject.PreCommands);
            graphObject.ActionCommands = AdminToODataConvertUtils.ConvertCommands(adminObject.ActionCommands);
            graphObject.PostCommands = AdminToODataConvertUtils.ConvertCommands(adminObject.PostCommands);
            graphObject.RelatedRulesToRun = AdminToODataConvertUtils.ConvertCommands(adminObject.RelatedRulesToRun);

            // Settings are tied to the template the rule came from when SourceTemplateRuleId is
            // set, and otherwise to the rule's own RuleId. For example, a rule copied from
            // template T passes T, while a rule with an empty SourceTemplateRuleId passes its
            // RuleId. All three settings groups compute the same id.
            graphObject.QuerySettings = AdminToODataConvertUtils.ConvertExtSetValsSettings(adminObject.QueryVarVals, convertContext, policyRule.SourceTemplateRuleId != System.Guid.Empty ? policyRule.SourceTemplateRuleId : policyRule.RuleId);
            graphObject.ActionSettings = AdminToODataConvertUtils.ConvertExtSetValsSettings(adminObject.ActionVarVals, convertContext, policyRule.SourceTemplateRuleId != System.Guid.Empty ? policyRule.SourceTemplateRuleId : policyRule.RuleId);
            graphObject.OutputSettings = AdminToODataConvertUtils.ConvertExtSetValsSettings(adminObject.OutputVarVals, convertContext, policyRule.SourceTemplateRuleId != System.Guid.Empty ? policyRule.SourceTemplateRuleId : policyRule.RuleId);

            ((baseRuleType)graphObject).FormIDs = AdminToODataConvertUtils.ConvertFormId(adminObject.FormId);
            graphObject.WebFormDefinition = AdminToODataConvertUtils.ConvertWebFormDefinition(adminObject.WebFormDefinition);
        }
    }
}
