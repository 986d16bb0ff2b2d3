/*
 * Base description of one form field. The nullable flags let an unset option differ from false.
 * Subclasses add the value and the settings of their particular widget.
 */
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.UIScheme.Core.Forms;

/// <summary>
/// KnownType lists the subclasses so that a DataContract serializer can write and read them where
/// the declared type is FormFieldAnnotation. Each new subclass needs an entry here.
/// </summary>
[KnownType(typeof(ObjectPickerAnnotation))]
[KnownType(typeof(DateTimeRangeAnnotation))]
[KnownType(typeof(TextFieldAnnotation))]
[KnownType(typeof(CheckboxFieldAnnotation))]
[KnownType(typeof(DropDownFieldAnnotation))]
[KnownType(typeof(HierarchicalObjectPickerAnnotation))]
[KnownType(typeof(DateTimeBoxAnnotation))]
public class FormFieldAnnotation
{
    public bool? Disabled { get; set; }
    public bool? Required { get; set; }
    public string PlaceHolder { get; set; }
    public string Label { get; set; }
    public string Tooltip { get; set; }
    public string Note { get; set; }
    public string Name { get; set; }
    public string ShortName { get; set; }
    public string Type { get; set; }
    public string DependsFrom { get; set; }
    public string ValueDependsOn { get; set; }
    public bool? IsConfidential { get; set; }
    public bool? AutoFocus { get; set; }
    public bool? IsPicker { get; set; }
    public int? Order { get; set; }
    public bool? CollapseIfDisabled { get; set; }

    /// <summary>
    /// Indicates to the client that the field can be hidden completely
    /// </summary>
    public bool? Hidden { get; set; }
}
