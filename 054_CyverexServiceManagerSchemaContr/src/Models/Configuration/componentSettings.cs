using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Component configuration.
/// </summary>
[DisableCreation(Value = true)]
[DisableDeletion(Value = true)]
public abstract class componentSettings : directoryObject
{
    /// <summary>
    /// Initializes a new instance of the <see cref="componentSettings"/> class.
    /// </summary>
    public componentSettings()
    {
        // Categories come from DefaultCategory attributes found on the concrete type, inherited
        // ones included. A type with none ends up with an empty array, not null.
        categories = GetType()
            .GetCustomAttributes(typeof(DefaultCategoryAttribute), true)
            .OfType<DefaultCategoryAttribute>()
            .Select(x => new objectCategory { name = x.Name, value = x.Value })
            .ToArray();
    }

    /// <summary>
    /// Configuration version.
    /// </summary>
    public int version { get => GetMember<int>("version"); set => SetMember(value, "version"); }
}
