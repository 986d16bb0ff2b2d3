/*
 * Turns the query-report-job and query-alert-rule actions into a hidden command bar item. The item
 * posts the saved query id and, on a 200 reply, shows the properties at the returned objectPath.
 * Unlike the create variant, the body carries the bound id itself rather than a queries path, and
 * no Action is set.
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

[Action("cyverex.graph.queryReportJob")]
[Action("cyverex.graph.queryAlertRule")]
internal class EditReportAlertActionTransformer : ActionTransformer
{
    public EditReportAlertActionTransformer(ISchemeRequestContext context) : base(context)
    {
    }

    protected override CommandBarItem? Create(ActionContracts.ActionInfo info)
    {
        // Without a DependsOnSQ name there is no saved query value to bind visibility to. In that
        // case no item is produced and null is returned.
        if (string.IsNullOrWhiteSpace(info.DependsOnSQ))
            return null;
        var result = ConvertToCommandBarItem(info, false);

        result.Visible = false;
        // query holds only the bound savedQuery.id value.
        var body = new { query = BindablePaths.Bind(GridInfoPaths.SavedQueryId) };
        result.AddBinding(nameof(BasicInput.Button.Visible), Bindings.SavedQueryValue(info.DependsOnSQ));

        result.AddAjaxAction(info, body, context, ASCHttpMethods.POST)
            .AddResponseAction(200, BindableActions.ShowProps("objectPath"));
        return result;
    }    
}
