using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A multi value/property form field.
/// </summary>
public class MultiValue : FormField
{
	/// <summary>
	/// The input placeholder(watermark) text. eg. Start time here.
	/// </summary>
	public string? Pattern { get; set; }

	/// <summary>
	/// The current values. When a text is provided, the input will render in a STATE::reading:: mode.
	/// </summary>
	public object[] Value { get; set; }

	/// <summary>
	/// The title of the add button.
	/// </summary>
	public string? AddButtonTitle { get; set; }
}
