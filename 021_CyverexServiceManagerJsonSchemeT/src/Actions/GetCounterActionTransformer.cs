/*
 * Handles the get-counters action. It takes the standard command bar item from the base
 * transformer and adds a response step that, on a 200 reply, shows the properties at the
 * response's objectPath.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Extentions;
using ActionContracts = Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Actions;

[Action("cyverex.graph.getCounters")]
internal class GetCounterActionTransformer : ActionTransformer
{
    public GetCounterActionTransformer(ISchemeRequestContext context) : base(context)
    {
    }

    protected override CommandBarItem Create(ActionContracts.ActionInfo info)
    {
        var result = base.Create(info);
        // Relies on base.Create having attached an ajax action, because AjaxAction is used without
        // a null check.
        result.AjaxAction.AddResponseAction(200, BindableActions.ShowProps("objectPath"));
        return result;
    }
}
