namespace Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;

/// <summary>
/// This type is for using fabric icon.
/// </summary>
public class Icon : GraphicsItem
{
    /// <summary>
    /// Name of icon.
    /// </summary>
    public string? IconName { get; set; }
    /// <summary>
    /// if you want to rotate your icon you can use this property.
    /// but you have to set only between 0-360.
    /// </summary>
    public string? Rotate { get; set; }
    /// <summary>
    /// By this you can reverse your icon.
    /// for example; arrow-left to arrow-right.
    /// </summary>
    public bool? Backward { get; set; }
}
