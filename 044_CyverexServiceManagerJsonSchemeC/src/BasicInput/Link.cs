using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A JsonScheme (JSON) form field rendered as a HTML `a` element.
/// </summary>
public class Link : UIItem
{
	/// <summary>
	/// The title which will appear when hovering the link with cursor.
	/// </summary>
	public string? Title { get; set; }

	/// <summary>
	/// An URL to navigate the browser to if clicked.
	/// </summary>
	public string? Href { get; set; }
}
