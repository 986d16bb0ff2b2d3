namespace Cyverex.ServiceManager.UIScheme.Core.Utilities;

/// <summary>
/// Names of the icons the schemes show; the client draws the icon of that name.
/// </summary>
public static class IconNames
{
    public const string Contact = "Contact";
    public const string GlobalNavButton = "GlobalNavButton";
    public const string Cancel = "Cancel";
}
