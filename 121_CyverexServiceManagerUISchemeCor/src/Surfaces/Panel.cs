/*
 * Panel container with a type, an optional custom width, a header, an open state and an action.
 */
using Cyverex.ServiceManager.UIScheme.Core.Actions;

namespace Cyverex.ServiceManager.UIScheme.Core.Surfaces;
public class Panel : UIContainer
{
    public PanelType Type { get; set; }
    public int? CustomWidth { get; set; }
    public string HeaderText { get; set; }
    public bool IsOpen { get; set; }
    public UIAction Action { get; set; }
    /// <summary>
    /// Blocking unless set to false, while IsOpen starts as false.
    /// </summary>
    public bool IsBlocking { get; set; } = true;
}
