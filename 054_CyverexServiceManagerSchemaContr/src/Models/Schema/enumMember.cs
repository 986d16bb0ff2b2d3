using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// One named member of an enumerated schema type, holding the name and its numeric value.
/// </summary>
public class enumMember : GraphObject
{
    public enumMember()
    {
    }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>
    /// The name.
    /// </value>
    public string name
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    /// <value>
    /// The value.
    /// </value>
    public long value
    {
        // The value is a long, so members outside the int range survive a round trip.
        get => GetMember<long>();
        set => this.SetMember(value);
    }
}
