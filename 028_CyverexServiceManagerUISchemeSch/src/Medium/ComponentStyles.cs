/*
 * Holds the CSS style objects for the medium scheme's page shell: a dark flex header with
 * vertically centred items, a content area that grows to fill space, and a fixed-width search box.
 * Each style is built once per instance by its property initializer.
 */
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Schemes.Schemes;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Medium
{
    public class ComponentStyles : IGlobalStyles
    {
        /// <summary>
        /// Navigation container on the left
        /// </summary>
        public CssStyle Nav { get; }

        /// <summary>
        /// Header on top by default
        /// </summary>
        public CssStyle Header { get; } = new CssStyle()
        {
            Background = "rgb(44, 53, 67)",             
            Height = "65px",
            Display = Display.Flex,
            AlignItems = AlignItems.Center, 
            Padding = "0px"
        };
        
        /// <summary>
        /// Flex 1 lets the content take the space left in its flex parent; horizontal overflow
        /// scrolls while vertical overflow is clipped.
        /// </summary>
        public CssStyle Content { get; } = new CssStyle()
        {
            Flex = "1",
            OverflowX = Overflow.Auto,
            OverflowY = Overflow.Hidden,
            Background = "#F1F1F1",
        };
        
        public CssStyle SearchBox { get; } = new CssStyle
        {
            Width = "230px",
            MinWidth = "230px",
        };
        /// <summary>
        /// Returns the one static CommonStyles.Logo object, so changing its fields here changes it
        /// for every user.
        /// </summary>
        public CssStyle Logo { get; } = CommonStyles.Logo;
    }
}
