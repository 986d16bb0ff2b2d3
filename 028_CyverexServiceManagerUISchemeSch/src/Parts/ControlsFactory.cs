/*
 * Builds the edit-properties side panel shared by property tabs. The panel has a header of icon
 * buttons and hosts the edit form. One close action is built first and reused by both the close
 * button and the panel's own action, so both paths reset the panel the same way. Component ids
 * come from the given context, so callers that ask the same context for "props" and
 * "edit-form-holder" reach this panel and its form.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Conditions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Surfaces;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Parts;

public static class ControlsFactory
{
	/// <summary>
	/// Help target opened in a new window, used only for plan schemes.
	/// </summary>
	private const string planHelpUrl = "https://help.example/articles/4410412741005";

	public static Panel CreateEditPropsPanel(IUISchemeContext context)
	{
		// The refresh call gets ParentContextId only when NavigationPropertyName is set and not
		// whitespace; otherwise it gets null.
		string callContextId = (string.IsNullOrWhiteSpace(context?.NavigationPropertyName) ? null : context.ParentContextId);
		// Ordinal, case-sensitive substring test. A path containing "Plans" counts as a plan,
		// while one containing only "plans" does not.
		bool isPlan = context.SchemePath.Contains("Plans");
		// Runs in order: close the panel, clear the edit form's Parameters, then save settings
		// under the selected-tab key.
		ClickAction closeAction = new ClickAction
		{
			Handler = new BatchHandler(new Handler[3]
			{
				(Handler)new UpdateModelHandler
				{
					ContextId = context.ParentContextId,
					ComponentId = context.GetId("props"),
					Property = StringUtils.ToCamelCase("IsOpen"),
					Value = false
				},
				(Handler)new UpdateModelHandler
				{
					ContextId = context.ParentContextId,
					ComponentId = context.GetId("edit-form-holder"),
					Property = StringUtils.ToCamelCase("Parameters"),
					Value = null
				},
				(Handler)new SaveSettingsHandler
				{
					Key = "user:propertiesPanel:selectedTabKey"
				}
			})
		};
		// The default header order is refresh, size, close. Plan schemes get a help button
		// inserted in front of these.
		List<IconButton> list = new List<IconButton>(new IconButton[3]
		{
			new IconButton
			{
				Id = context.GetId("properties_refresh"),
				Icon = "Refresh",
				Action = (UIAction)new ClickAction
				{
					Handler = (Handler)new BatchHandler
					{
						Handlers = (IEnumerable<Handler>)new Handler[1]
						{
							new CallLastOpenPropsHandler
							{
								CallContextId = callContextId
							}
						}
					}
				}
			},
			new IconButton
			{
				Id = context.GetId("properties_size"),
				Icon = "FullScreen",
				Action = (UIAction)new ClickAction
				{
					// Three conditional branches test the panel Type. MediumFixedFar switches to
					// SmallFixedFar with icon BackToWindow, and SmallFixedFar switches to
					// MediumFixedFar with icon FullScreen. CustomNear switches to SmallFixedFar
					// with icon BackToWindow.
					Handler = (Handler)new BatchHandler(new Handler[3]
					{
						(Handler)new ConditionalHandler
						{
							Condition = (Condition)new EqualCondition
							{
								ComponentId = context.GetId("props"),
								Property = StringUtils.ToCamelCase("Type"),
								Value = PanelType.MediumFixedFar
							},
							Handler = (Handler)new BatchHandler(new Handler[3]
							{
								(Handler)new UpdateModelHandler
								{
									ComponentId = context.GetId("properties_size"),
									Property = StringUtils.ToCamelCase("Icon"),
									Value = "BackToWindow"
								},
								(Handler)new UpdateModelHandler
								{
									ComponentId = context.GetId("props"),
									Property = StringUtils.ToCamelCase("Type"),
									Value = PanelType.SmallFixedFar
								},
								(Handler)new SaveSettingsHandler
								{
									// Stores the panel's Type and CustomWidth under the
									// "user:propertiesPanel" key, so the chosen size is saved per
									// user.
									SourceComponentId = context.GetId("props"),
									SourceProperties = new string[2]
									{
										StringUtils.ToCamelCase("Type"),
										StringUtils.ToCamelCase("CustomWidth")
									},
									Key = "user:propertiesPanel"
								}
							})
						},
						(Handler)new ConditionalHandler
						{
							Condition = (Condition)new EqualCondition
							{
								ComponentId = context.GetId("props"),
								Property = StringUtils.ToCamelCase("Type"),
								Value = PanelType.SmallFixedFar
							},
							Handler = (Handler)new BatchHandler(new Handler[3]
							{
								(Handler)new UpdateModelHandler
								{
									ComponentId = context.GetId("properties_size"),
									Property = StringUtils.ToCamelCase("Icon"),
									Value = "FullScreen"
								},
								(Handler)new UpdateModelHandler
								{
									ComponentId = context.GetId("props"),
									Property = StringUtils.ToCamelCase("Type"),
									Value = PanelType.MediumFixedFar
								},
								(Handler)new SaveSettingsHandler
								{
									SourceComponentId = context.GetId("props"),
									SourceProperties = new string[2]
									{
										StringUtils.ToCamelCase("Type"),
										StringUtils.ToCamelCase("CustomWidth")
									},
									Key = "user:propertiesPanel"
								}
							})
						},
						(Handler)new ConditionalHandler
						{
							// Unlike the two branches above, this branch does not save settings.
							Condition = (Condition)new EqualCondition
							{
								ComponentId = context.GetId("props"),
								Property = StringUtils.ToCamelCase("Type"),
								Value = PanelType.CustomNear
							},
							Handler = (Handler)new BatchHandler(new Handler[2]
							{
								(Handler)new UpdateModelHandler
								{
									ComponentId = context.GetId("properties_size"),
									Property = StringUtils.ToCamelCase("Icon"),
									Value = "BackToWindow"
								},
								(Handler)new UpdateModelHandler
								{
									ComponentId = context.GetId("props"),
									Property = StringUtils.ToCamelCase("Type"),
									Value = PanelType.SmallFixedFar
								}
							})
						}
					})
				}
			},
			new IconButton
			{
				Id = context.GetId("properties_close"),
				Icon = "Cancel",
				Action = closeAction
			}
		});
		// Index 0 places the help button ahead of refresh, size and close.
		if (isPlan)
		{
			list.Insert(0, new IconButton
			{
				Id = context.GetId("properties_help"),
				Icon = "Help",
				Action = (UIAction)new ClickAction
				{
					Handler = (Handler)new RedirectHandler
					{
						Path = planHelpUrl,
						NewWindow = true
					}
				}
			});
		}
		// The panel starts as MediumFixedFar, which matches the size button's initial FullScreen
		// icon. It is non-blocking and shares closeAction with the close button.
		return new Panel
		{
			Id = context.GetId("props"),
			Type = PanelType.MediumFixedFar,
			IsBlocking = false,
			Action = closeAction,
			Components = (IEnumerable<UIComponent>)new UIComponent[1]
			{
				new PageContent
				{
					// This id is the target of closeAction's Parameters reset and of the
					// item-click handler in the dynamic properties tab.
					Id = context.GetId("edit-form-holder"),
					SchemePathRegex = UrlPatternExtentions.GetUrlPattern("/properties"),
					ParentContextId = context.ParentContextId,
					ParentComponentId = context.ParentComponentId
				}
			},
			Style = new CssStyle
			{
				Margin = "65px 0 0 0",
				MinWidth = "480px"
			}
		};
	}
}
