namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Id an engine file or folder.
/// </summary>
public class mediaObject : directoryObject
{
    /// <summary>
    /// Gets or sets the content type of an identity media stream.
    /// </summary>
    [Attributes.Required]
    public string contentType
    {
        // Required, so a media object cannot be stored without a content type.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the size of the file.
    /// </summary>
    [Attributes.System]
    [Attributes.DefaultSet]
    public long? size
    {
        // Nullable so an unknown size stays distinct from a zero-byte file.
        get => GetMember<long?>();
        set => SetMember(value);
    }
}
