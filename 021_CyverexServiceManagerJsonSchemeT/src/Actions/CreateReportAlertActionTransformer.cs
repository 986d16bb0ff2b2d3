/*
 * Turns the create-report and create-alert-rule actions into a hidden command bar item. The item
 * posts the current saved query's path and, on a 200 reply, shows the properties at the returned
 * objectPath. A binding on the saved query value named by DependsOnSQ controls visibility. The
 * item's Action is set to the save-saved-query path.
 */
using System.Text.Json.Nodes;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using ActionContracts = Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using ASCHttpMethods = Cyverex.ServiceManager.JsonScheme.Contracts.Actions.HttpMethods;
using BasicInput = Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Extentions;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Actions;

[Action("cyverex.graph.createReport")]
[Action("cyverex.graph.createAlertRule")]
internal class CreateReportAlertActionTransformer : ActionTransformer
{
    public CreateReportAlertActionTransformer(ISchemeRequestContext context) : base(context)
    {
    }

    protected override CommandBarItem Create(ActionContracts.ActionInfo info)
    {
        var result = ConvertToCommandBarItem(info, false);

        // Starts hidden; the Visible binding added below decides when it appears.
        result.Visible = false;
        // The query path is the graph queries root followed by the bound savedQuery.id placeholder
        // from GridInfoPaths, nested as query.path.
        var body = new
        {
            query = new
            {
                path = $"{Provider.Contracts.GraphPath.Queries}/{BindablePaths.Bind(GridInfoPaths.SavedQueryId)}"
            }
        };
        result.AddBinding(nameof(BasicInput.Button.Visible), Bindings.SavedQueryValue(info.DependsOnSQ));
        result.Action = Paths.Actions.SaveSQ;

        result.AddAjaxAction(info, body, context, ASCHttpMethods.POST)
            .AddResponseAction(200, BindableActions.ShowProps("objectPath"));
        return result;
    }
}
