/*
 * Handles the promote-trial action by converting the action info into a command bar item. After a
 * 200 reply to its ajax call, the page reloads.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Extentions;
using ActionContracts = Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Actions;

[Action("cyverex.graph.promoteTrial")]
internal class PromoteTrialActionTransformer : ActionTransformer
{
    public PromoteTrialActionTransformer(ISchemeRequestContext context) : base(context)
    {
    }

    protected override CommandBarItem Create(ActionContracts.ActionInfo info)
    {
        // The export and report transformers pass false and add their ajax action afterwards. This
        // call passes true and uses the returned AjaxAction directly.
        var command = ConvertToCommandBarItem(info, true);
        command.AjaxAction.AddResponseAction(200, Paths.Actions.Reload);
        return command;
    }
}
