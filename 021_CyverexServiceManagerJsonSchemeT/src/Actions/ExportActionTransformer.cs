/*
 * Builds the export action as a split button. The main part posts the grid's filter, properties
 * and ordering, with the format read from the exportFormat view value. Its submenu has one
 * checkable entry per supported format. An entry posts the same grid state with its format fixed.
 * On a 200 or 204 reply it saves that format as exportFormat, which checks the entry and feeds the
 * main button.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using ActionContracts = Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using ASCGraphics = Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Extentions;
using ReportModels = Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using ASCHttpMethods = Cyverex.ServiceManager.JsonScheme.Contracts.Actions.HttpMethods;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Strings;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Actions;

[Action("cyverex.graph.export")]
internal class ExportActionTransformer : ActionTransformer
{
    /// <summary>
    /// Each listed format yields one submenu entry; the list holds json alone.
    /// </summary>
    private static readonly ReportModels.reportFileFormat[] SupportedFormats =
    {
        ReportModels.reportFileFormat.json
    };

    public ExportActionTransformer(ISchemeRequestContext context) : base(context)
    {
    }

    protected override CommandBarItem? Create(ActionContracts.ActionInfo info)
    {
        var body = new ExportConfig
        {
            Format = Bindings.ViewValue("exportFormat"),
            Filter = BindablePaths.Bind(GridInfoPaths.Filter),
            Properties = BindablePaths.Bind(GridInfoPaths.Properties),
            OrderBy = BindablePaths.Bind(GridInfoPaths.OrderBy),
            OrderDirection = BindablePaths.Bind(GridInfoPaths.OrderDirection)
        };
        var mainCommand = ConvertToCommandBarItem(info, false);
        mainCommand.Split = true;
        // The main action is attached here, while body.Format still holds the exportFormat view
        // binding and before the loop below overwrites it.
        mainCommand.AddAjaxAction(info, body, context);

        var subCommands = SupportedFormats.Select(format =>
        {
            var subCommand = ConvertToCommandBarItem(info, false);
            // Appends the format name, e.g. "json", so each entry's key differs from the main
            // command's key.
            subCommand.Key += format.ToString();
            subCommand.CanCheck = true;
            subCommand.Text = string.Format(Strings.Strings.ExportTo, format.ToString().ToUpperInvariant());
            // Clears any icon so entries show text only.
            subCommand.Icon = (ASCGraphics.Icon?)null;
            subCommand.AddBinding(nameof(subCommand.Checked), Bindings.ViewValue("exportFormat", format));
            // Format on the shared body is set to this entry's format right before the entry's
            // ajax action is added.
            body.Format = format.ToString();
            subCommand.AddAjaxAction(info, body, context)
                .AddResponseAction("200,204", Bindings.SaveViewValue("exportFormat", format.ToString()));
            
            return subCommand;
        }).ToArray();

        mainCommand.SubMenuProps = subCommands;
        
        return mainCommand;
    }

    /// <summary>
    /// Request body: the base grid info plus the export format and the selected properties.
    /// </summary>
    private class ExportConfig : Cyverex.ServiceManager.JsonScheme.Contracts.Commands.BriefGridInfo
    {
        public string? Format { get; set; }
        
        public string? Properties { get; set; }
    }
}
