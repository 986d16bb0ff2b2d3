using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A JsonScheme (JSON) form field rendered as a HTML `select` + `multiple` element.
/// </summary>
public class DropDown : FormattableFormField
{
	/// <summary>
	/// The possible options to show/hide.
	/// </summary>
	[Required]
	public IEnumerable<DropdownOption> Options { get; set; }

	/// <summary>
	/// The current value(s) posted to the server. When a text is provided, the input will render in a STATE::reading:: mode.
	/// </summary>
	public object? Value { get; set; }
}
