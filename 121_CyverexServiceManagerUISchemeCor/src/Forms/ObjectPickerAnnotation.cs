/*
 * Field annotation for choosing objects from a query result, shown with the given columns in a
 * popup.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.UIScheme.Core.Lists;

namespace Cyverex.ServiceManager.UIScheme.Core.Forms;

public class ObjectPickerAnnotation : FormFieldAnnotation
{
    /// <summary>
    /// Sets the inherited IsPicker flag, so every picker carries it, though its public setter can
    /// still change it later.
    /// </summary>
    public ObjectPickerAnnotation()
    {
        this.IsPicker = true;
    }
    /// <summary>
    /// Most settings here are init-only, so they are fixed after the object initializer runs.
    /// </summary>
    [Required]
    public string QueryPath { get; init; }
    [Required]
    public Column[] Columns { get; init; }
    public bool? Multiselect { get; init; }
    public int? MaxItems { get; init; }
    [Required]
    public string DisplayProperty { get; init; }
    public string SelectPropertyName { get; init; }
    [Required]
    public string PopupTitle { get; init; }
    [Required]
    public string PopupCloseButtonName { get; init; }
    public Scope Scope { get; init; }
    public string Path { get; init; }
    public string Filter { get; init; }
    public string defaultValue { get; init; }

}
