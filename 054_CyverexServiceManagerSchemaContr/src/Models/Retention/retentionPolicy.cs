/*
 * Abstract base for retention policies; each subclass shown assigns its own type string to
 * objectType in its constructor.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Retention;

public abstract class retentionPolicy : GraphObject
{
    [System]
    public string objectType
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }
}
