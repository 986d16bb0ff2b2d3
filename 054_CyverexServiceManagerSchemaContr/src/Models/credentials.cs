namespace Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Represents credentials.
/// </summary>
public class credentials : GraphObject
{
    /// <summary>
    /// Gets or sets the domain user name.
    /// </summary>
    public string userName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the domain user password.
    /// </summary>
    [Attributes.Confidential]
    public string password
    {
        // Confidential, so it should be kept out of output that does not handle secrets.
        get => GetMember<string>();
        set => SetMember(value);
    }
}
