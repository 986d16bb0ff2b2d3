/*
 * Builds a loadable tab whose only component is a properties form for the given context, styled as
 * an absolutely positioned, full-width column.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Schemes.Forms;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Parts;

public class GeneralPropertiesTab : UIPart
{
	public string TitleProperty { get; set; }

	public GeneralPropertiesTab(IUISchemeContext context)
	{
		base.IsLoadable = true;
		base.Components = (IEnumerable<UIComponent>)new PropertiesForm[1]
		{
			new PropertiesForm(context)
		};
		base.Style = new CssStyle
		{
			Width = "100%",
			Display = Display.Inline,
			FlexFlow = "column",
			Position = Position.Absolute
		};
	}
}
