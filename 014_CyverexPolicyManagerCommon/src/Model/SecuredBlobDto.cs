namespace Cyverex.PolicyManager.Common.Model
{
/// <summary>
/// Represents base DTO for SecuredBlob class.
/// </summary>
public class SecuredBlobDto
{
    /// <summary>
    /// Gets or sets the display name of the encoded value.
    /// This is used for display purpose in UI
    /// </summary>
    public string DisplayValue { get; set; }

    /// <summary>
    /// Key which uniquely identifies this value.
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// Encrypted value.
    /// </summary>
    public byte[] Value { get; set; }
}
}
