/*
 * Handles the renew-link action. The base transformer builds the command bar item, and a 200 reply
 * to its ajax call redirects to the value of the response's url field.
 */
using ActionContracts = Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Extentions;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Actions;

[Action("cyverex.graph.getRenewLink")]
internal class GetNewLinkActionTransformer : ActionTransformer
{
    public GetNewLinkActionTransformer(ISchemeRequestContext context) : base(context)
    {
    }

    protected override CommandBarItem Create(ActionContracts.ActionInfo info)
    {
        var result = base.Create(info);
        // Expects base.Create to have attached an ajax action, because AjaxAction is used
        // directly.
        result.AjaxAction.AddResponseAction(200, BindableActions.Redirect("url"));
        return result;
    }
}
