namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// The selection mode of the list.
/// </summary>
public enum SelectionMode
{
	/// <summary>
	/// None turns off row selection.
	/// </summary>
	None,
	Single,
	Multiple
}
