/*
 * Holds one static logo style that is created once and shared by every caller, so an edit to it
 * shows everywhere.
 */
using Cyverex.ServiceManager.UIScheme.Core.Styles;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Schemes
{
    public sealed class CommonStyles
    {
        public static CssStyle Logo { get; } = new CssStyle()
        {
            Color = "#25C6FF", 
            FontWeight = "bold",
            Padding = "8px",
            Height = "100%",
            FontSize = "27px", 
            LineHeight = "44px"
        };
    }
}
