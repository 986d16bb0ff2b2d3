namespace Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

/// <summary>
/// This class is for showing information about the UI that you set the path.
/// </summary>
    public class FormField : UIItem
    {
    /// <summary>
    /// When it is true it is only readable.
    /// </summary>
    public bool? Disabled { get; set; }
    /// <summary>
    /// This field is required so it cannot be null.
    /// </summary>
    public bool? Required { get; set; }
    /// <summary>
    /// If it is true it hides when there is no information.
    /// </summary>
    public bool? HideWhenEmpty { get; set; }
    /// <summary>
    /// Use when it is only for reading.
    /// </summary>
    public bool? ReadOnly { get; set; }
    /// <summary>
    /// Label of a Field.
    /// </summary>
    public string? Label { get; set; }
    /// <summary>
    /// Use when it need to explain with tooltip.
    /// </summary>
    public string? Tooltip { get; set; }
    /// <summary>
    /// In UI, if there is no info it will display text in PlaceHolder.
    /// </summary>
    public string? PlaceHolder { get; set; }
        
    /// <summary>
    /// Default value of the Field.
    /// </summary>
    public string? DefaultValue { get; set; }
    /// <summary>
    /// These members are nullable, so unset ones stay null and fall to client defaults.
    /// </summary>
    public string? ShortName { get; set; }
    public bool? AutoFocus { get; set; }
    /// <summary>
    /// Keeps the member name as spelled. Renaming it changes the JSON property name.
    /// </summary>
    public bool? HideRequiredAsterix { get; set; }
    public bool? HideCopyButton { get; set; }
    /// <summary>
    /// Name of another field whose value this field follows.
    /// </summary>
    public string? ValueDependsOn { get; set; }
    /// <summary>
    /// This filed would be bullet if it is true.
    /// </summary>
    public bool? IsConfidential { get; set; }
    /// <summary>
    /// ObjectPicker always sets this flag to true in its constructor.
    /// </summary>
    public bool? IsPicker { get; set; }
    /// <summary>
    /// Position of the Field.
    /// </summary>
    public int? Order { get; set; }
    /// <summary>
    /// CollapseIfDisabled and Visible are nullable; null leaves the decision to the client.
    /// </summary>
    public bool? CollapseIfDisabled { get; set; }
    public bool? Visible { get; set; }
    /// <summary>
    /// Some situation if input is in wrong format or it required but value is null, than error message will insert.
    /// </summary>
    public ValidationErrors? Errors { get; set; }
    /// <summary>
    /// Free-form type name interpreted by the front end.
    /// </summary>
    public string? DataType { get; set; }
}
