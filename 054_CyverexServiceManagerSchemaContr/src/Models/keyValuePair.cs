namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Definition of registry key / value pair.
/// </summary>
public class keyValuePair : GraphObject
{
    /// <summary>
    /// Gets or sets name of the parameter.
    /// </summary>
    public string name
    {
        // A plain name and value pair of strings with no validation; both may be null.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a value of parameter.
    /// </summary>
    public string value
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
