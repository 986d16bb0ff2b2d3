using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Cards;

/// <summary>
/// Card container with a title, an icon and any number of description lines; the dashed type name
/// comes out as "activity-item".
/// </summary>
public class ActivityItem : UIContainer
{
	/// <summary>
	/// The title of the activity item.
	/// </summary>
	public string? Title { get; set; }

	/// <summary>
	/// The graphics item to render in the body of the activity item.
	/// </summary>
	public GraphicsItem? Icon { get; set; }

	/// <summary>
	/// A collection of descriptions in the body of the activity item.
	/// </summary>
	public string?[]? Descriptions { get; set; }
}
