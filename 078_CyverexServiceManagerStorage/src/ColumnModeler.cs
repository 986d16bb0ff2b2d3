namespace Cyverex.ServiceManager.Storage;

/// <summary>
/// Column storage modeler
/// </summary>
public class ColumnModeler
{
    /// <summary>
    /// Default constructor
    /// </summary>
    public ColumnModeler()
    {

    }

    public ColumnModeler(string name, string type, string length, bool nullable)
        : this(name, type, length, nullable, null, null)
    {
    }

    public ColumnModeler(string name, string type, string length, bool nullable, string defaults, string collation)
    {
        Name = name;
        Type = type;
        Length = length;
        Defaults = defaults;
        Nullable = nullable;
        Collation = collation;
    }

    /// <summary>
    /// Column name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Column storage type
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// Column storage length
    /// </summary>
    public string Length { get; set; }

    /// <summary>
    /// Nullable flag
    /// </summary>
    public bool Nullable { get; set; }

    /// <summary>
    /// Default value expression
    /// </summary>
    public string Defaults { get; set; }

    /// <summary>
    /// Computed expression
    /// </summary>
    public string Expression { get; set; }

    /// <summary>
    /// Collation to use
    /// </summary>
    public string Collation { get; set; }

    /// <summary>
    /// Column is identity
    /// </summary>
    public bool Identity { get; set; }

    /// <summary>
    /// Persisted column
    /// </summary>
    public bool Persisted { get; set; }

    /// <summary>
    /// Writes the column as a table column spec or as a procedure argument spec
    /// </summary>
    public string ToString(bool tableSpec)
    {
        if (!tableSpec)
        {
            return GetProcSpec();
        }

        return GetTableSpec();
    }

    #region Private Methods
    private string GetTableSpec()
    {
        string spec = $"[{Name}]";

        if (Type != null)
        {
            spec += $" {Type}";
            if (Length != null)
            {
                spec += $"({Length})";
            }
        }

        if (Collation != null)
        {
            spec += $" COLLATE {Collation}";
        }

        // Computed
        if (Expression != null)
        {
            // Already bracketed expressions, or ones starting with cast(, are not wrapped again;
            // e.g. x + 1 becomes AS (x + 1).
            bool parenthesized = Expression.EndsWith(")") && (Expression.StartsWith("(") || Expression.StartsWith("cast("));
            spec += parenthesized ? $" AS {Expression}" : $" AS ({Expression})";
            if (Persisted)
            {
                spec += " PERSISTED";
            }
        }
        else
        {
            // Computed columns get neither nullability nor a default, since SQL Server allows
            // neither on them.
            spec += Nullable ? " NULL" : " NOT NULL";
            if (Defaults != null)
            {
                spec += $" DEFAULT ({Defaults})";
            }
        }

        if (Identity)
        {
            spec += " IDENTITY";
        }


        return spec;
    }

    private string GetProcSpec()
    {
        // Procedure arguments are written without brackets or collation, and NOT NULL is never
        // added.
        string spec = Name ?? "";
        if (Type != null)
        {
            spec += $" {Type}";
            if (Length != null)
            {
                spec += $"({Length})";
            }
        }

        if (Nullable)
        {
            spec += " NULL";
        }

        return spec;
    }
    #endregion
}
