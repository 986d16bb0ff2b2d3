/*
 * Extends the medium styles, hiding SearchBox with new; references typed as the medium class still
 * read the base SearchBox.
 */
using Cyverex.ServiceManager.UIScheme.Core.Styles;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Large
{
    public class ComponentStyles : Medium.ComponentStyles, IGlobalStyles
    {       
        public new CssStyle SearchBox { get; } = new CssStyle
        {
            Width = "230px", 
            MinWidth = "230px",
        };
    }
}
