/*
 * Holds one enum member: its name, its numeric value and the display entry shown for it.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;

public class EnumValue
{
    public string Name { get; set; }
    public long Value { get; set; }
    public PossibleValueItem DisplayValue { get; set; }
}
