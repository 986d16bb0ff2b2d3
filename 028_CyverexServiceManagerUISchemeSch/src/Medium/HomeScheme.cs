/*
 * Builds the page tree in the constructor and assigns it to Layout. The navigation is not laid out
 * beside the content but sits in a Panel that the header opens and closes. A button in the header
 * and a close button inside the panel both change the panel's isOpen property through
 * UpdateModelHandler, which finds the panel by NavPanelId. The panel's own Action uses the same
 * close handler. Below the header, a relatively positioned Div holds an absolutely positioned
 * child that fills it and scrolls the page content vertically.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Core.Navigation;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Surfaces;
using Cyverex.ServiceManager.UIScheme.Core.Utilities;
using Cyverex.ServiceManager.UIScheme.Schemes.Attributes;
using Cyverex.ServiceManager.UIScheme.Parts;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Medium
{
    [Transformer(typeof(Nav))]
    [Transformer(typeof(UserMenu))]
    [Transformer(typeof(Core.Containers.PageContent))]
    public class HomeScheme : DynamicUIScheme
    {
        /// <summary>
        /// The toggle handler and both close paths address the panel by this id, so it must stay
        /// equal to the Panel's Id below.
        /// </summary>
        private const string NavPanelId = "navPanel";
        /// <summary>
        /// Given to the header Div that holds the toggle button, the user menu and the panel.
        /// </summary>
        private const string NavContext = "navContext";
        /// <summary>
        /// A fixed id for the header's toggle button, unlike the close button's id, which comes
        /// from context.GetId.
        /// </summary>
        private const string NavToggleButtonId = "navToggleBtn";

        public HomeScheme(IUISchemeContext context, IGlobalStyles styles, UISchemeSettings uISchemeSettings)
                : base(context, styles, uISchemeSettings)
        {
            // One close action is built once and used twice: by the close button in the panel's
            // sticky header and as the Panel's own Action. It sets "isOpen" to false on the
            // component with NavPanelId, since ToCamelCase turns the name IsOpen into isOpen.
            ClickAction navHiddenAction = new ClickAction
            {
                Handler = new UpdateModelHandler
                {
                    ComponentId = NavPanelId,
                    Property = StringUtils.ToCamelCase(nameof(Panel.IsOpen)),
                    Value = false
                }
            };

            // The root has two children in order: the header, which also holds the hidden
            // navigation panel, and the content area.
            Layout = new Div
            {
                Components = new UIContainer[]
                {
                    new Div
                    {
                        // The toggle button, logo text, breadcrumb, user menu and navigation panel
                        // are all children of this header Div.
                        ContextId = NavContext,
                        Style = styles.Header,
                        Components = new UIComponent[]
                        {
                            new IconButton
                            {
                                // The toggle only opens the panel. It writes true to the same
                                // "isOpen" property that navHiddenAction sets to false, so
                                // pressing it again while the panel is open changes nothing.
                                Icon = nameof(IconNames.GlobalNavButton),
                                Id = NavToggleButtonId,
                                Action = new ClickAction
                                {
                                    Handler = new UpdateModelHandler
                                    {
                                        ComponentId = NavPanelId,
                                        Property = StringUtils.ToCamelCase(nameof(Panel.IsOpen)),
                                        Value = true
                                    }
                                },
                                Style = new CssStyle
                                {
                                    Color = "white",
                                    Padding = "10px",
                                    Margin = "4px"
                                }
                            },
                            new Text
                            {
                                Value = "Daltator",
                                Style = styles.Logo
                            },
                            new Breadcrumb
                            {
                                ProductName = "Graph Editor",
                                Style = new CssStyle
                                {
                                    Flex = "1 0 auto",
                                    Color = "white",
                                    Margin = "0 auto"
                                }
                            },
                            new UserMenu(uISchemeSettings),
                            new Panel
                            {
                                Id = NavPanelId,
                                Type = PanelType.Medium,
                                IsBlocking = false,
                                Components = new UIComponent[]
                                {
                                    new ScrollablePane
                                    {
                                        // The pane gets a scrollbar only when needed, so a long
                                        // Nav scrolls while the Sticky close row stays at the top.
                                        ScrollbarVisibility = ScrollbarVisibility.Auto,
                                        Components = new UIComponent[]
                                        {
                                            new Sticky
                                            {
                                                // Pinning the close row as a sticky header keeps the
                                                // close button reachable however far the Nav list
                                                // scrolls.
                                                StickyPosition = StickyPositionType.Header,
                                                Components = new Div[]
                                                {
                                                    new Div
                                                    {
                                                        // A flex row with FlexEnd pushes the single close
                                                        // button to the right edge of the panel.
                                                        Components = new UIComponent[]
                                                        {
                                                            new IconButton
                                                            {
                                                                // This id comes from the scheme context, while the
                                                                // panel and toggle ids are constants.
                                                                Id = context.GetId("properties_close"),
                                                                Icon = nameof(IconNames.Cancel),
                                                                Action =navHiddenAction,
                                                                Style = new CssStyle
                                                                {
                                                                    Margin = "4px"
                                                                }
                                                            }
                                                        },
                                                        Style = new CssStyle
                                                        {
                                                            AlignItems = AlignItems.Center,
                                                            Display = Display.Flex,
                                                            JustifyContent = JustifyContent.FlexEnd
                                                        }
                                                    }
                                                }
                                            },
                                            new Nav()
                                        }
                                    }
                                },
                                Action = navHiddenAction
                            }
                        }
                    },
                    new Div
                    {
                        Components = new UIContainer[]
                        {
                            new Div
                            {
                                // The absolute child fills the relative parent on all four sides.
                                // It hides horizontal overflow and scrolls vertical overflow, so
                                // only this area scrolls and the header stays put.
                                Components = new UIComponent[]
                                {
                                    new Core.Containers.PageContent()
                                },
                                Style = new CssStyle
                                {
                                    Position = Position.Absolute,
                                    Left = 0,
                                    Top = 0,
                                    Right = 0,
                                    Bottom = 0,
                                    OverflowX = Overflow.Hidden,
                                    OverflowY = Overflow.Auto
                                }
                            }
                        },
                        Style = new CssStyle
                        {
                            Position = Position.Relative,
                        }
                    }
                }
            };
        }
    }
}
