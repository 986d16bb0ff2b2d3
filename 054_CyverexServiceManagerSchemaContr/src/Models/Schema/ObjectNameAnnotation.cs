namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Represents the annotation for object name.
/// </summary>
public class ObjectNameAnnotation
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ObjectNameAnnotation"/> class.
    /// </summary>
    /// <param name="complexRecord">The complex record.</param>
    public ObjectNameAnnotation(annotationComplexValue complexRecord)
    {
        // This overload reads from the wrapped value and defaults IsBaseType to false when the
        // member is absent.
        IsBaseType = complexRecord.value.Get("IsBaseType", false);
        NativeProperties = complexRecord.value.Get<IEnumerable<string>>("NativeProperties")?.ToArray();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ObjectNameAnnotation"/> class.
    /// </summary>
    /// <param name="complexRecord">The complex record.</param>
    public ObjectNameAnnotation(GraphObject complexRecord)
    {
        // A missing or null IsBaseType counts as false, matching the other constructor.
        IsBaseType = complexRecord.Get<bool?>("IsBaseType") == true;
        // NativeProperties is null when absent, so callers must tell "none stored" from an empty
        // list.
        NativeProperties = complexRecord.Get<IEnumerable<string>>("NativeProperties")?.ToArray();
    }

    public bool IsBaseType { get; }

    public string[] NativeProperties { get; }
}
