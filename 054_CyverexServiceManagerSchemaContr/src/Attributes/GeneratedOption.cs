using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes;

/// <summary>
/// Specifies options for the <see cref="GeneratedByAttribute"/> attribute.
/// </summary>
[Flags]
public enum GeneratedOption
{
    /// <summary>
    /// Indicates that a property should be initialized when inserted/updated.
    /// </summary>
    Auto = 1,

    /// <summary>
    /// Indicates that a property should be initialized only when inserted.
    /// </summary>
    Insert = 2,

    /// <summary>
    /// Indicates that a property should be initialized only when updated.
    /// </summary>
    Update = 4,

    /// <summary>
    /// Indicates that the property value is generated encrypted.
    /// </summary>
    Encrypted = 8,
}
