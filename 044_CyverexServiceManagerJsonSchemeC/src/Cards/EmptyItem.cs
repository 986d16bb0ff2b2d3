using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Cards;

/// <summary>
/// Placeholder card with a title and an optional add button; the dashed type name comes out as
/// "empty-item".
/// </summary>
public class EmptyItem : UIContainer
{
	/// <summary>
	/// The title of the empty item.
	/// </summary>
	public string? Title { get; set; }

	/// <summary>
	/// A button to show in the body of the empty item.
	/// </summary>
	public Button? AddButton { get; set; }
}
