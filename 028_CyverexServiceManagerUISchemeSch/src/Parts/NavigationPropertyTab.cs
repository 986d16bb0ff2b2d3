/*
 * Defines a loadable part pinned to all four viewport edges with fixed positioning, laying its
 * children out in a column that scrolls on both axes when the content overflows.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Styles;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Parts
{
    public class NavigationPropertyTab : UIPart
    {
        public NavigationPropertyTab()
        {
            IsLoadable = true;
            Style = new CssStyle
            {
                Width = "100%",
                Margin = "8px 0 0 0 0",
                Position = Position.Fixed,
                Top = 0,
                Right = 0,
                Bottom = 0,
                Left = 0,
                Display = Display.Flex,
                FlexFlow = "column",
                OverflowX = Overflow.Auto,
                OverflowY = Overflow.Auto,
            };
        }
    }
}
