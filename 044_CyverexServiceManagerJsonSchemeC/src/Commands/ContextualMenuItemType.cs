using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Commands;

public enum ContextualMenuItemType
{
	/// <summary>
	/// Show a button with <see cref="P:Button.Text"/>.
	/// </summary>
	Normal,
	/// <summary>
	/// Show a placeholder of a divider.
	/// </summary>
	Divider,
	/// <summary>
	/// Show static non-clickable text.
	/// </summary>
	Header,
	/// <summary>
	/// Groups following items under a heading.
	/// </summary>
	Section
}
