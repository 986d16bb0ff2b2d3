namespace Cyverex.ServiceManager.UIScheme.Core.Styles;

/// <summary>
/// Shared styles for components used in many places.
/// </summary>
public interface IGlobalStyles
{
    CssStyle SearchBox { get; }
}
