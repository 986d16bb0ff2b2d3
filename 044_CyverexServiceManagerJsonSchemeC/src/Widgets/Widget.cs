using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Widgets;

/// <summary>
/// This class is for building and showing widget view in dashboard.
/// All fields in this class is optional.
/// </summary>
public class Widget : Scheme
{
    /// <summary>
    /// The context must be non-null; the Scheme constructor throws otherwise and takes UserRole
    /// from it.
    /// </summary>
    public Widget(ISchemeRequestContext context) : base(context)
    {
    }
    /// <summary>
    /// Title of widget.
    /// It is required so some situation this field is not null or empty.
    /// </summary>
    [Required]
    public string Title { get; set; } = default!;
    /// <summary>
    /// If it is true widget header will hide.
    /// </summary>
    public bool? HideHeader { get; set; }
    /// <summary>
    /// If it is true than Title breaks.
    /// </summary>
    public bool? TitleSeparator { get; set; }
    /// <summary>
    /// If there is Stick Options in Columns it is available.
    /// </summary>
    public Stick? Stick { get; set; }
    /// <summary>
    /// If it is true than the Clock shows.
    /// </summary>
    public bool? ShowClock { get; set; }
    /// <summary>
    /// Gallery image of widget.
    /// </summary>
    public Icon? GalleryImage { get; set; }

    /// <summary>
    /// This string will display when one of  ProtectedObject method is run in a server without license.
    /// </summary>
    public string? NoLicenseMessage { get; set; }
    /// <summary>
    /// Null means the widget offers no help entry.
    /// </summary>
    public HelpInfo? Help { get; set; }
}

/// <summary>
/// Link and Title are public fields, not properties. Serializers that only read properties will
/// leave them out.
/// </summary>
public class HelpInfo
{
    /// <summary>
    /// Optional target of the help entry.
    /// </summary>
    public string? Link;
    public string? Title;
}
