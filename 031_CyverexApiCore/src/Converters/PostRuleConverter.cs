/*
 * Converts a post rule between the graph model type postRule and the admin-side PSQueryPolicyRule,
 * in both directions. The public entry points are inherited from RuleConverter: they build an
 * empty object through the two factory overrides here and then call the protected overloads below.
 * Each overload runs the shared base mapping first and then copies the query and post command
 * lists, the query and output settings, and the form ids.
 */
using Cyverex.Api.Graph;
using Cyverex.PolicyManager.Common;
using Cyverex.Api.Core.Contracts.Converters;

namespace Cyverex.Api.Core.Converters
{
    using Model = Cyverex.Api.OData.Admin.Contracts.Model;

    internal sealed class PostRuleConverter : RuleConverter<PSQueryPolicyRule, Model.postRule>
    {
        protected override PSQueryPolicyRule CreateAdminInstance()
        {
            return new PSQueryPolicyRule();
        }
        protected override Model.postRule CreateGraphInstance()
        {
            return new Model.postRule();
        }

        protected override void ConvertToAdminObject(PSQueryPolicyRule adminObject, Model.postRule graphObject)
        {
            // The base mapping runs first and fills the common fields, so any field also assigned
            // below replaces the base value.
            base.ConvertToAdminObject(adminObject, graphObject);

            // Type is set only in this direction, and the graph direction does not write it back.
            // The converter chosen for a rule is what decides its handle type.
            adminObject.Type = RuleTypeHandleEnum.Post;
            // Each command list and settings block goes through a helper named the same in both
            // directions, so the two overloads stay field-for-field mirrors.
            adminObject.QueryCommands = graphObject.QueryCommands.ConvertCommands();
            adminObject.PostCommands = graphObject.PostCommands.ConvertCommands();
            adminObject.QueryVarVals = graphObject.QuerySettings.ConvertExtSetVals();
            adminObject.OutputVarVals = graphObject.OutputSettings.ConvertExtSetVals();
            adminObject.FormId = graphObject.FormIDs.ConvertFormId();
        }

        protected override void ConvertToGraphObject(Model.postRule graphObject, PSQueryPolicyRule adminObject, IConverterContext convertContext)
        {
            base.ConvertToGraphObject(graphObject, adminObject, convertContext);

            graphObject.QueryCommands = adminObject.QueryCommands.ConvertCommands();
            graphObject.PostCommands = adminObject.PostCommands.ConvertCommands();
            graphObject.QuerySettings = adminObject.QueryVarVals.ConvertExtSetVals();
            graphObject.OutputSettings = adminObject.OutputVarVals.ConvertExtSetVals();
            graphObject.FormIDs = adminObject.FormId.ConvertFormId();
        }
    }
}
