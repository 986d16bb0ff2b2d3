using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// One entry of a DropDown; only Value is posted, Key and Text are for display.
/// </summary>
public class DropdownOption
{
	/// <summary>
	/// An unique key that identifies the option from other options.
	/// </summary>
	[Required]
	public string Key { get; set; }

	/// <summary>
	/// The text to show for this option.
	/// </summary>
	[Required]
	public string Text { get; set; }

	/// <summary>
	/// If the option is selected by default or not.
	/// </summary>
	public bool? Selected { get; set; }

	/// <summary>
	/// The value which is posted to server.
	/// </summary>
	[Required]
	public object Value { get; set; }
}
