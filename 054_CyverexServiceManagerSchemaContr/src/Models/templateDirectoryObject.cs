namespace Cyverex.ServiceManager.Schema.Contracts.Models;


/// <summary>
/// Represent an UI control data template.
/// </summary>
public class templateDirectoryObject : directoryObject
{
    /// <summary>
    /// Gets or sets the template version.
    /// </summary>
    [Attributes.System]
    public int version
    {
        // Version and templateId are System fields, set by the service rather than edited by
        // users.
        get => GetMember<int>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the original template identifier.
    /// </summary>
    [Attributes.System]
    public string templateId
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the original template.
    /// </summary>
    [Attributes.System]
    public templateContent originalTemplate
    {
        // Holds the template as first supplied, so the current content can be compared or reset
        // against it.
        get => GetMember<templateContent>();
        set => SetMember(value);
    }
}
