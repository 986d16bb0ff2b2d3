/*
 * Handles the removeLink action as a command bar item. The item sends a DELETE with the well-known
 * delete body and asks the user to confirm first. It refreshes on a 200 or 204 reply.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Extentions;
using Cyverex.ServiceManager.JsonScheme.Transformers.Helpers;
using ActionContracts = Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using ASCHttpMethods = Cyverex.ServiceManager.JsonScheme.Contracts.Actions.HttpMethods;
using ASCStrings = Cyverex.ServiceManager.JsonScheme.Strings;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Actions;

[Action("removeLink")]
internal class RemoveLinkActionTransformer : ActionTransformer
{
    public RemoveLinkActionTransformer(ISchemeRequestContext context) : base(context)
    {
    }

    protected override CommandBarItem Create(ActionContracts.ActionInfo info)
    {
        var result = ConvertToCommandBarItem(info, false);
        // Both 200 and 204 count as success, so a delete answered with no content still refreshes.
        result.AddAjaxAction(info, WellknownBodies.DeleteBody, context, ASCHttpMethods.DELETE)
            .AddResponseAction("200,204", Paths.Actions.Refresh());
        // The confirmation goes on the ajax action attached just above, so it must stay after the
        // AddAjaxAction call.
        result.AjaxAction!.Confirmation = new()
        {
            Description = ASCStrings.Strings.RemoveLinkConfirmMessage
        };
        return result;
    }
}
