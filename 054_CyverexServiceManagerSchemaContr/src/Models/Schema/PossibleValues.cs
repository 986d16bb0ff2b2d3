namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Represents possible choice annotation.
/// </summary>
public class PossibleValues
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PossibleValues"/> class.
    /// </summary>
    /// <param name="values">The values.</param>
    public PossibleValues(IEnumerable<GraphObject> values)
    {
        // A null input leaves Items null instead of an empty array.
        Items = values?.Select(v => new PossibleValueItem(v)).ToArray();
    }

    public PossibleValueItem[] Items { get; }
}
