/*
 * Converts a runbook between the graph model runbook and the admin-side PSQueryPolicyRule. After
 * the shared base mapping it sets the Runbook handle type and copies query commands, related rules
 * to run, query settings and form ids. The graph direction mirrors every field except Type.
 */
using Cyverex.Api.Graph;
using Cyverex.PolicyManager.Common;
using Cyverex.Api.Core.Contracts.Converters;
namespace Cyverex.Api.Core.Converters
{
    using Model = Cyverex.Api.OData.Admin.Contracts.Model;

    internal sealed class RunbookConverter : RuleConverter<PSQueryPolicyRule, Model.runbook>
    {
        protected override PSQueryPolicyRule CreateAdminInstance()
        {
            return new PSQueryPolicyRule();
        }
        protected override Model.runbook CreateGraphInstance()
        {
            return new Model.runbook();
        }

        protected override void ConvertToAdminObject(PSQueryPolicyRule adminObject, Model.runbook graphObject)
        {
            base.ConvertToAdminObject(adminObject, graphObject);

            // Type is the only value here that is not copied from the graph object, so the runbook
            // identity comes from choosing this converter.
            adminObject.Type = RuleTypeHandleEnum.Runbook;
            adminObject.QueryCommands = graphObject.QueryCommands.ConvertCommands();
            // The graph RelatedRulesToRun is stored in RelatedRulesToRun on the admin side.
            adminObject.RelatedRulesToRun = graphObject.RelatedRulesToRun.ConvertCommands();
            // In the admin direction, query settings use the plain ConvertExtSetVals and need no
            // context.
            adminObject.QueryVarVals = graphObject.QuerySettings.ConvertExtSetVals();
            adminObject.FormId = graphObject.FormIDs.ConvertFormId();

        }

        protected override void ConvertToGraphObject(Model.runbook graphObject, PSQueryPolicyRule adminObject, IConverterContext convertContext)
        {
            base.ConvertToGraphObject(graphObject, adminObject, convertContext);

            graphObject.QueryCommands = adminObject.QueryCommands.ConvertCommands();
            // Related rules to run share the ConvertCommands helper with query commands.
            graphObject.RelatedRulesToRun = adminObject.RelatedRulesToRun.ConvertCommands();
            graphObject.QuerySettings = adminObject.QueryVarVals.ConvertExtSetVals();
            graphObject.FormIDs = adminObject.FormId.ConvertFormId();

        }
    }
}
