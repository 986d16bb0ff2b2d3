/*
 * Names the "exportFormat" view variable key as a constant.
 */
namespace Cyverex.ServiceManager.JsonScheme.Paths;

public sealed class ViewVariables
{
    public const string ExportFormat = "exportFormat";
}
