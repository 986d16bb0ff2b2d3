using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

/// <summary>
/// This Type is base of layout list.
/// so the props are inherited to GridLayout and RowLayout.
/// </summary>
public abstract class UIContainer : UIItem
{
    /// <summary>
    /// Shared container options. Null leaves each to the client default.
    /// </summary>
    public bool? Stretch { get; set; }
    /// <summary>
    /// Spacing between children, in the client's unit.
    /// </summary>
    public int? ChildrenGap { get; set; }
    public Align? JustifyContent { get; set; }
    public bool? Valign { get; set; }
    public BorderType? Border { get; set; }
}
