/*
 * Container whose scrollbar visibility is optional.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Surfaces;

public class ScrollablePane : UIContainer
{
    public ScrollbarVisibility? ScrollbarVisibility { get; set; }
}
