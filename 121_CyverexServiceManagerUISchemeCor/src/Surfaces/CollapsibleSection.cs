/*
 * Container with a title, a collapsed flag and an array of tool buttons.
 */
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;

namespace Cyverex.ServiceManager.UIScheme.Core.Surfaces;
public class CollapsibleSection : UIContainer
{
    public string Title { get; set; }
    public bool? IsCollapsed { get; set; }
    public UIActionComponent[] ToolButtons { get; set; }
}
