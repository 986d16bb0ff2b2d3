/*
 * Assembles one fixed page tree in the constructor and assigns it to Layout: a header Div holding
 * the logo text, a breadcrumb and the user menu, then a body Div holding the navigation and a
 * content Div that wraps PageContent. The scheme keeps no other state. The body is absolutely
 * positioned and takes its offset from the header height in the shared styles, so changing that
 * height moves the body with it.
 */
using Cyverex.ServiceManager.UIScheme.Core.Navigation;
using Cyverex.ServiceManager.UIScheme.Core.Utilities;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Schemes.Attributes;
using Cyverex.ServiceManager.UIScheme.Parts;
using PageContent = Cyverex.ServiceManager.UIScheme.Core.Containers.PageContent;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Large
{
    [Transformer(typeof(Nav))]
    [Transformer(typeof(UserMenu))]
    [Transformer(typeof(PageContent))]
    public class HomeScheme : DynamicUIScheme
    {
        public HomeScheme(IUISchemeContext context, IGlobalStyles styles, UISchemeSettings uISchemeSettings)
            : base(context, styles, uISchemeSettings)
        {
            // The header must stay the first child. The body below is pinned to the viewport's
            // right, bottom and left edges, and it starts styles.Header.Height pixels down. For
            // example, if SizeToInt gives 48, Top is 48 and Height is "calc(100vh - 48px)". A
            // header that is not exactly that tall would overlap the body or leave a gap.
            Layout = new Div
            {
                Components = new UIContainer[]
                {
                    new Div
                    {
                        // The header's look and size come only from the shared styles, and the
                        // body offset below reads the same Height value.
                        Style = styles.Header,
                        Components = new UIComponent[]
                        {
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
                            new UserMenu(uISchemeSettings)
                        }
                    },
                    new Div
                    {
                        Components = new UIComponent[]
                        {
                            new Nav
                            {
                                // Nav and the content Div are siblings in the body. How they sit
                                // next to each other comes from styles.Nav and styles.Content, not
                                // from this file.
                                Style = styles.Nav
                            },
                            new Div
                            {
                                Components = new UIContainer[]
                                {
                                    new Core.Containers.PageContent()
                                },
                                Style = styles.Content
                            }
                        },
                        Style = new CssStyle
                        {
                            Position = Position.Absolute,
                            Height = $"calc(100vh - {styles.Header.Height.SizeToInt()}px)",
                            Top = styles.Header.Height.SizeToInt(),
                            Right = 0,
                            Bottom = 0,
                            Left = 0
                        }
                    }
                }
            };
        }
    }
}
