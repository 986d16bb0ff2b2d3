using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

/// <summary>
/// This Type is showing all details of items that is pushed in sresource path.
/// For example; if you inserted JsonName_View method than this type will show every details of that items.
/// </summary>
public class ObjectTitle : UIItem
{
    /// <summary>
    /// This field is for displaying item's title.
    /// it would be not readOnly when IsTitleReadonly is true.
    /// </summary>
    public string? TitleProperty { get; set; }
    /// <summary>
    /// This field is for displaying item's description.
    /// it would be not readOnly when IsDescriptionReadonly is true.
    /// </summary>
    public string? Description { get; set; }
    /// <summary>
    /// if it is true text box would be enabled.
    /// </summary>
    public bool? IsTitleReadonly { get; set; }
    /// <summary>
    /// if it is true text box would be enabled.
    /// </summary>
    public bool? IsDescriptionReadonly { get; set; }
    /// <summary>
    /// Names of facts shown with the title.
    /// </summary>
    public string[]? ObjectFacts { get; set; }
}
