namespace Cyverex.SuspendTool.Extension
{
    /// <summary>
    /// Handler invoked when a menu command is clicked
    /// </summary>
    internal delegate void CommandClicked(ExtensionContext context);
}
