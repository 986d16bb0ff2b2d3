namespace Cyverex.ServiceManager.JsonScheme.Contracts.Actions;

/// <summary>
/// Text for the dialog shown before an AjaxAction runs; null fields use the renderer's defaults.
/// </summary>
public class ConfirmationParameters
{
	/// <summary>
	/// Dialog heading.
	/// </summary>
	public string? Title { get; set; }

	/// <summary>
	/// Confirmation analogies for yes and no. Designed for message boxes, but can be used anywhere it is applicable.
	/// </summary>
	public string? Description { get; set; }

	/// <summary>
	/// OK button text.
	/// </summary>
	public string? OkText { get; set; }

	/// <summary>
	/// Cancel button text.
	/// </summary>
	public string? CancelText { get; set; }
}
