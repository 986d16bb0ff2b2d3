using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A form field with possible values to select.
/// </summary>
public class MultiCheckbox : FormField
{
	/// <summary>
	/// The possible values to show/hide.
	/// </summary>
	public PossibleValue[] PossibleValues { get; set; }

	/// <summary>
	/// The currently selected <see cref="P:PossibleValues"/> values. When a text is provided, the input will render in a STATE::reading:: mode.
	/// </summary>
	public object[] Value { get; set; }
}
