/*
 * Dialog container with title, subtitle, open and modeless flags and an action.
 */
using Cyverex.ServiceManager.UIScheme.Core.Actions;

namespace Cyverex.ServiceManager.UIScheme.Core.Surfaces;
public class Modal : UIContainer
{
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public bool? IsOpen { get; set; }
    public bool? IsModeless { get; set; }
    public UIAction Action { get; set; }

}
