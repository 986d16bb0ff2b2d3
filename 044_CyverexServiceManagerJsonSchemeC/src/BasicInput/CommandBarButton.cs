namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A button with actions
/// </summary>
public class CommandBarButton : ActionButton
{
	/// <summary>
	/// The actions of the context menu.
	/// </summary>
	public ActionItem[]? Actions { get; set; }
}
