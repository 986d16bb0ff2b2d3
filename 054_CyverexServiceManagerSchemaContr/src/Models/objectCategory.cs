namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Represents an identity category.
/// </summary>
public class objectCategory : GraphObject
{
    /// <summary>
    /// Gets or sets the objects type.
    /// </summary>
    public string name
    {
        // Name and value are free strings; nothing here enforces unique names.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the category value.
    /// </summary>
    public string value
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
