/*
 * Builds the part for one complex property of the context. The part holds a single collapsible
 * section laid out as a column. The section starts expanded and has no tool buttons or child
 * components. The part and the section each get an id derived from the complex property name.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Surfaces;
using EnsureThat;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Parts;

public class ComplexComponent : UIPart
{
	private const string ClearButtonId = "clear";

	private const string CollapsibleSectionSuffix = "cs";

	private const string ComplexCompoentSuffix = "cc";

	public ComplexComponent(IUISchemeContext context)
	{
		EnsureArg.IsNotNull(context, "context", null);
		// The constructor throws here if ComplexPropertyName or ParentContextId is empty or
		// whitespace, so both id calls below always get a usable property name.
		EnsureArg.IsNotEmptyOrWhiteSpace(context.ComplexPropertyName, "ComplexPropertyName", null);
		EnsureArg.IsNotEmptyOrWhiteSpace(context.ParentContextId, "ParentContextId", null);
		// The two ids differ only in their suffix. The section uses "cs" and the part itself uses
		// "cc".
		string id = context.GetId(context.ComplexPropertyName, CollapsibleSectionSuffix);
		base.Id = context.GetId(context.ComplexPropertyName, ComplexCompoentSuffix);
		UIComponent[] components = new UIComponent[1];
		CollapsibleSection collapsibleSection = new CollapsibleSection();
		collapsibleSection.Id = id;
		collapsibleSection.Title = "";
		collapsibleSection.IsCollapsed = false;
		collapsibleSection.ToolButtons = new UIActionComponent[0];
		collapsibleSection.Components = new UIComponent[0];
		// A flex value of "1 0 auto" lets the section grow to fill free space but never shrink
		// below its content size.
		collapsibleSection.Style = new CssStyle
		{
			Display = Display.Inline,
			FlexFlow = "column",
			Flex = "1 0 auto",
			Padding = "8px 0 8px 0 0"
		};
		components[0] = collapsibleSection;
		base.Components = components;
	}
}
