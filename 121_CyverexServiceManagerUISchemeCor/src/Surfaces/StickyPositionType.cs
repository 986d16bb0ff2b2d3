/*
 * Where sticky content attaches: the header, the footer, or both.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Surfaces;

public enum StickyPositionType
{
    Both,
    Header,
    Footer,
}
