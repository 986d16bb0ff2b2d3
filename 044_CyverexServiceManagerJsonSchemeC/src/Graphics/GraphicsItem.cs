using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;

/// <summary>
/// This type is base of every Media Items.
/// so the props are inherited to Icon and Image.
/// </summary>
public abstract class GraphicsItem : UIItem
{
    /// <summary>
    /// Shared by Icon and Image. Null sizes leave them to the client.
    /// </summary>
    public bool? RoundBorder { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
}
