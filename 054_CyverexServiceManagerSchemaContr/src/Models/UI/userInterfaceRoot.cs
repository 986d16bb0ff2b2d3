namespace Cyverex.ServiceManager.Schema.Contracts.Models.UI;

/// <summary>
/// Immutable object. Provides UI representation settings.
/// </summary>
[Attributes.DisableDeletion(Value = true)]
public class userInterfaceRoot : singletonEntity
{
    /// <summary>
    /// Gets or sets a collection of UI settings.
    /// </summary>
    public interfaceSettings[] settings { get; set; }
}
