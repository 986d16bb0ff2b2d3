using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.UIScheme.Core;

/// <summary>
/// Enum member sent to the client by name and numeric value.
/// </summary>
public class EnumValue
{
    public string Name { get; set; } = null!;
    public long Value { get; set; }

    /// <summary>Display a value of some enum member from client side</summary>
    public PossibleValueItem? DisplayValue { get; set; }
}
