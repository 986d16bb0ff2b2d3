namespace Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;

/// <summary>
/// This Type is for inserting image.
/// </summary>
public class Image : GraphicsItem
{
    /// <summary>
    /// Source of the image. FallbackIcon covers a missing image.
    /// </summary>
    public string? Url { get; set; }
    /// <summary>
    /// if there is no image and you want to insert another icon than  you can use FallbackIcon.
    /// </summary>
    public Icon? FallbackIcon { get; set; }
}
