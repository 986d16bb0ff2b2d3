using Cyverex.ServiceManager.Schema.Contracts.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Schema element describing an enumerated type; its members are kept as a stored array in the
/// generic object.
/// </summary>
public class enumType : schemaElement
{
    public enumType()
    {
    }

    /// <summary>
    /// Gets or sets the members.
    /// </summary>
    /// <value>
    /// The members.
    /// </value>
    [System]
    public enumMember[] members
    {
        // May be null when no members were stored; callers must check before iterating.
        get => GetMember<enumMember[]>();
        set => this.SetMember(value);
    }

    /// <inheritdoc />
    public override string ToString() =>
            $"{@namespace}.{name} Id: {id}";
}
