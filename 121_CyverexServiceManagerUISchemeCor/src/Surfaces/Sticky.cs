/*
 * Container holding a sticky position type.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Surfaces;
public class Sticky : UIContainer
{
    public StickyPositionType StickyPosition { get; set; }
}
