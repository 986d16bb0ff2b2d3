/*
 * Holds one column's name, qualified name, value and compression flag, and renders as Name =
 * Value.
 */
namespace Cyverex.ServiceManager.Storage.SQL;

public class ColumnValue
{
    public string Name { get; set; }
    public string FullColumnName { get; set; }
    public object Value { get; set; }
    public bool Compressed { get; set; }

    public override string ToString()
    {
        return $"{Name} = {Value}";
    }
}
