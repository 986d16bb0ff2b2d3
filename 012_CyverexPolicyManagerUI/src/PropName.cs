/// <summary>
/// String constants for property names, shared so callers avoid misspelled literals.
/// </summary>
public static class PropName
{
    public const string Id = "Id";
    public const string ObjectType = "ObjectType";
    public const string OriginalId = "OriginalId";
    public const string ObjectName = "ObjectName";
    public const string Name = "Name";
}
