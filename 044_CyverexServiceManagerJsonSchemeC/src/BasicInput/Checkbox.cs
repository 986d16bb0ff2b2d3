using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A checkbox.
/// </summary>
public class Checkbox : FormField
{
	/// <summary>
	/// Current Checkbox value.
	/// </summary>
	public bool Value { get; set; }

	/// <summary>
	/// An optional text to show when checkbox is checked.
	/// </summary>
	public string? OnText { get; set; }

	/// <summary>
	/// An optional text to show when checkbox is unchecked.
	/// </summary>
	public string? OffText { get; set; }

	/// <summary>
	/// Checkbox value to be sent to server.
	/// </summary>
	public bool? Checked { get; set; }
}
