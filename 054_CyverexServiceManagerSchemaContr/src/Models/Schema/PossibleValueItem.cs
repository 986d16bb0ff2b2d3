namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Represents the possible value choice annotation item.
/// </summary>
public class PossibleValueItem
{
    private readonly GraphObject complexRecord;

    /// <summary>
    /// Initializes a new instance of the <see cref="PossibleValueItem"/> class.
    /// </summary>
    /// <param name="complexRecord">The complex record.</param>
    public PossibleValueItem(GraphObject complexRecord)
    {
        // The record is kept so Value and Tooltip are read live from it on each access.
        this.complexRecord = complexRecord;
        Name = complexRecord.Get<string>("Name");
    }

    public string Name { get; }

    public object Value => complexRecord.Get("Value");

    public object Tooltip => complexRecord.Get("Tooltip");

    /// <summary>
    /// Returns the value as a long, accepting a long, an int or a numeric string; anything else, or
    /// text that does not parse, gives null.
    /// </summary>
    public long? GetLongValue()
    {
        var value = complexRecord.Get("Value");

        if (value is long num)
            return num;

        if (value is int iNum)
            return iNum;

        // A string such as "42" yields 42, while "4.2" or "abc" yields null.
        if (value is string sNum && long.TryParse(sNum, out var parsedNum))
            return parsedNum;

        return null;
    }
}
