namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// An action offered on the root node's pane, handed to an <see cref="ActionCall"/> handler. The sources name it
    /// only there; no member of it is called.
    /// </summary>
    public class ActionRootPaneItem
    {
    }
}
