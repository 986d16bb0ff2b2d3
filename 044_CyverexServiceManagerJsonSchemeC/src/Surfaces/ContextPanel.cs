using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Surfaces;

/// <summary>
/// This type of panel is for inserting any item in Right Panel.
/// </summary>
public class ContextPanel : Panel
{
    /// <summary>
    /// The only member added to Panel. Width, title and blocking come from the base.
    /// </summary>
    public Icon? Icon { get; set; }
}
