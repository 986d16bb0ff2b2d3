using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Cyverex.ServiceManager.JsonScheme.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A clickable button.
/// </summary>
[KnownType(typeof(SubmitButton))]
[KnownType(typeof(ResetButton))]
[KnownType(typeof(ActionButton))]
[KnownType(typeof(CommandBarButton))]
[KnownType(typeof(RunnableButton))]
public class Button : FormField
{
	/// <summary>
	/// The text to show in the button.
	/// </summary>
	public string? Text { get; set; }

	/// <summary>
	/// An optional icon to show on the button.
	/// </summary>
	public Icon? Icon { get; set; }

	/// <summary>
	/// An optional image to show on the button.
	/// </summary>
	public string? Image { get; set; }

	/// <summary>
	/// Determines if the icon should be rendered at the right side of the button.
	/// </summary>
	public bool? IconAtRight { get; set; }

	/// <summary>
	/// Defines the permitted role of tehe button. If user does not have the permission, the button will be disabled..
	/// </summary>
	public string? PermittedRole { get; set; }

	/// <summary>
	/// An URL to navigate the browser to or custom action.
	/// </summary>
	/// <remarks>
	/// Builtin actions are the following.
	/// - `back` Navigates to the previous browser page.
	/// </remarks>
	public string? Action { get; set; }

	/// <summary>
	/// Request sent when the button is clicked; a confirmation dialog can be set on it.
	/// </summary>
	public AjaxAction? AjaxAction { get; set; }

	/// <summary>
	/// Free style name for the renderer; ButtonThemes holds the known values.
	/// </summary>
	public string? Theme { get; set; }
}
