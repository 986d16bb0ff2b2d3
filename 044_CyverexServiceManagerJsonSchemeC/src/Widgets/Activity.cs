using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Widgets;

/// <summary>
/// This widget is toll for shows latest activity.
/// Only allowed in Right Panel.
/// </summary>
public class Activity : Widget
{
    /// <summary>
    /// Every Activity instance reports the same Type value, "widget", not a value taken from its
    /// class name.
    /// </summary>
    public Activity(ISchemeRequestContext context): base (context)
    {
        // ToLowerInvariant gives the same lowercase result on any server culture.
        Type = "Widget".ToLowerInvariant();
    }
}
