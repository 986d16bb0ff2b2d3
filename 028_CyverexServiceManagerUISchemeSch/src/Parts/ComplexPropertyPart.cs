/*
 * Creates a loadable part whose style spans the full width of its container.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Styles;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Parts;

public class ComplexPropertyPart : UIPart
{
	public ComplexPropertyPart(IUISchemeContext context)
	{
		base.IsLoadable = true;
		base.Style = new CssStyle { Width = "100%" };
	}
}
