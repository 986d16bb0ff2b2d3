/*
 * Exposes shared CSS styles for the search box, header, logo, navigation and content areas.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Styles;

public interface IGlobalStyles
{
    CssStyle SearchBox { get; }
    CssStyle Header { get; }
    CssStyle Logo { get; }
    CssStyle Nav { get; }
    CssStyle Content { get; }
}
