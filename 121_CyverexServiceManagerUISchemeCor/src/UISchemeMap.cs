/*
 * Holds one scheme per size slot, from Small to XxxLarge; any slot may stay null.
 */
namespace Cyverex.ServiceManager.UIScheme.Core;

public class UISchemeMap
{
    public UIScheme Small { get; set; }
    public UIScheme Medium { get; set; }
    public UIScheme Large { get; set; }
    public UIScheme XLarge { get; set; }
    public UIScheme XxLarge { get; set; }
    public UIScheme XxxLarge { get; set; }
}
