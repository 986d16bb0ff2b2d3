namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Declares url.
/// </summary>
public class webLink : GraphObject
{
    /// <summary>
    /// Gets or sets the link title.
    /// </summary>
    [Attributes.DefaultSet]
    public string title
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the url.
    /// </summary>
    [Attributes.DefaultSet]
    [Attributes.Url]
    public string url
    {
        // Url attribute constrains the string to a URL form; the title is free text.
        get => GetMember<string>();
        set => SetMember(value);
    }
}
