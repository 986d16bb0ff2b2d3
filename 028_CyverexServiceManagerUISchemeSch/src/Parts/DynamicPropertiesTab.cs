/*
 * Builds a loadable tab containing a grid and the edit-properties panel, both created under a
 * child context. Clicking a column header changes the grid's sort direction. Clicking a row opens
 * the panel and loads the edit form's Parameters from the clicked source. The handlers ask the
 * same child context for the "props" and "edit-form-holder" ids that the panel factory uses, so
 * they address that panel.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Surfaces;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Parts;

public class DynamicPropertiesTab : UIPart
{
	public DynamicPropertiesTab(IUISchemeContext parentContext, IGlobalStyles styles)
	{
		base.IsLoadable = true;
		// The one id is used both to create the child context and as this part's ContextId,
		// keeping the two aligned.
		string contextId = parentContext.GetContextId("ctx_grid");
		IUISchemeContext context = parentContext.CreateChildContext(null, contextId);
		base.ContextId = contextId;
		base.Components = (IEnumerable<UIComponent>)new UIComponent[1]
		{
			(UIComponent)new Div
			{
				// Fills the positioned parent. Vertical overflow scrolls, and horizontal overflow
				// is clipped.
				Style = (CssStyle)new CssStyle
				{
					Position = Position.Absolute,
					Height = "100%",
					Width = "100%",
					OverflowX = Overflow.Hidden,
					OverflowY = Overflow.Auto
				},
				Components = (IEnumerable<UIComponent>)new UIComponent[1]
				{
					(UIComponent)new ScrollablePane
					{
						ScrollbarVisibility = ScrollbarVisibility.Auto,
						Components = (IEnumerable<UIComponent>)new UIComponent[2]
						{
							(UIComponent)new DetailsList
							{
								// Single selection means each item click refers to exactly one
								// row.
								Id = context.GetId("grid"),
								LayoutMode = DetailsListLayoutMode.FixedColumns,
								SelectionMode = SelectionMode.Single,
								ColumnClickAction = (UIAction)new ClickAction
								{
									Handler = (Handler)new SetSortDirectionHandler
									{
										ComponentId = context.GetId("grid")
									}
								},
								ItemClickAction = (UIAction)new ClickAction
								{
									// The panel is opened first, and then the form's Parameters
									// are filled from the clicked item.
									Handler = (Handler)new BatchHandler
									{
										Handlers = (IEnumerable<Handler>)new Handler[2]
										{
											new UpdateModelHandler
											{
												ComponentId = context.GetId("props"),
												Property = StringUtils.ToCamelCase("IsOpen"),
												Value = true
											},
											new UpdateModelFromSourceHandler
											{
												ComponentId = context.GetId("edit-form-holder"),
												Property = StringUtils.ToCamelCase("Parameters")
											}
										}
									}
								}
							},
							ControlsFactory.CreateEditPropsPanel(context)
						}
					}
				}
			}
		};
		base.Style = new CssStyle
		{
			Width = "100%",
			Height = "100%",
			Display = Display.Inline,
			Position = Position.Absolute
		};
	}
}
