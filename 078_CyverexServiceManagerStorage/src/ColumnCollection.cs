/*
 * Builds a list of column definitions for a modeler through fluent Add methods and renders them as
 * SQL text. Each typed helper picks a SQL Server type, turns its default into SQL literal text,
 * and passes the result through AddColumnInternal to AddColumnModel. AddColumnModel keeps only the
 * first column with a given name. Derived modelers call GetColumnSpecs for table column clauses or
 * GetArgSpecs for procedure argument clauses, and both are built from the same list.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Resources;
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Models;

namespace Cyverex.ServiceManager.Storage;

/// <summary>
/// Column collection
/// </summary>
public abstract class ColumnCollection<T> : BaseModeler, IColumnCollection<T>
    where T : class, IColumnCollection<T>
{
    /// <summary>
    /// Holds columns in the order they were added, and that order is kept in the rendered specs.
    /// </summary>
    private readonly List<ColumnModeler> columns = new();

    public ColumnCollection(
        DatabaseModeler databaseModeler,
        bool isUpgrade,
        ILog logger,
        int targetVersion,
        Func<bool> execCondition) : base(databaseModeler, isUpgrade, logger, targetVersion, execCondition)
    {

    }

    #region Public Methods

    /// <inheritdoc />
    public T AddBool(string name, bool nullable = false, bool? defaults = null)
    {
        // The nullable bool becomes the literal text "1" for true, "0" for false, and no default
        // at all for null.
        return AddColumnInternal(name, "bit", null, nullable, defaults.HasValue ? defaults.Value == true ? 1.ToString() : 0.ToString() : null);
    }

    /// <inheritdoc />
    public T AddColumn(string name, string type, string length, bool nullable, string defaults)
    {
        return AddColumnInternal(name, type, length, nullable, defaults);
    }

    /// <inheritdoc />
    public T AddComputed(string name, string expression, bool persisted = false)
    {
        // A computed column has no Type or Length, so ColumnModeler renders it as an AS expression
        // and leaves out NULL and DEFAULT.
        return AddColumnModel(new ColumnModeler()
        {
            Name = name,
            Expression = expression,
            Persisted = persisted
        });
    }

    /// <inheritdoc />
    public T AddDate(string name, bool nullable = false, string defaults = null)
    {
        return AddColumnInternal(name, "datetime2", null, nullable, defaults);
    }

    /// <inheritdoc />
    public T AddGuid(string name, bool nullable = false, string defaults = null)
    {
        return AddColumnInternal(name, "uniqueidentifier", null, nullable, defaults);
    }

    /// <inheritdoc />
    public T AddInt(string name, bool nullable = false, int? defaults = null)
    {
        return AddColumnInternal(name, "int", null, nullable, defaults.HasValue ? defaults.Value.ToString() : null);
    }

    /// <inheritdoc />
    public T AddEnum<E>(string name, bool nullable = false, E? defaults = null)
        where E : struct, Enum
    {
        // The enum value is boxed and then unboxed as int, so the cast only succeeds when the
        // enum's underlying type is int.
        return AddColumnInternal(name, "int", null, nullable, defaults.HasValue ? ((int)(object)defaults.Value).ToString() : null);
    }

    /// <inheritdoc />
    public T AddInt64(string name, bool nullable = false, long? defaults = null)
    {
        return AddColumnInternal(name, "bigint", null, nullable, defaults.HasValue ? defaults.Value.ToString() : null);
    }

    /// <inheritdoc/>
    public T AddBinary(string name, int? length = int.MaxValue)
    {
        // A length of null or int.MaxValue renders as ColumnLength.Max; any other value, for
        // example 256, renders as "256".
        string len = ColumnLength.Max;

        if (!(length == int.MaxValue) && length != null)
        {
            len = length.ToString();
        }

        // No nullable argument is passed, so binary columns take AddColumnInternal's default and
        // are always nullable.
        return AddColumnInternal(name, "varbinary", len);
    }

    /// <inheritdoc/>
    public T AddText(string name, int? length = int.MaxValue, bool nullable = true, string defaults = null)
    {
        // An empty default becomes the quoted literal '' so the rendered clause is DEFAULT (''),
        // not an empty DEFAULT ().
        if (defaults == string.Empty)
        {
            defaults = "''";
        }

        return AddTextColumn(name, null, length, nullable, defaults);
    }

    /// <inheritdoc/>
    public T AddTextColumn(string name, string collation, int? length = int.MaxValue, bool nullable = true, string defaults = null)
    {
        string len = ColumnLength.Max;

        if (!(length == int.MaxValue) && length != null)
        {
            len = length.ToString();
        }

        return AddColumnInternal(name, "nvarchar", len, nullable, defaults, collation);
    }

    /// <inheritdoc/>
    public T AddCSText(string name, int? length = int.MaxValue, bool nullable = true, string defaults = null)
    {
        // Same as AddText but with a fixed case- and accent-sensitive collation. An empty-string
        // default is passed through unchanged here.
        return AddTextColumn(name, "Latin1_General_CS_AS", length, nullable, defaults);
    }

    /// <inheritdoc/>
    public T Add(IEdmProperty property)
    {
        // Returns null when the property or its type definition is missing, and no column is
        // added.
        if (property?.Type?.Definition is null)
        {
            return default;
        }

        string type = null;
        if (property.Type.Definition is IEdmPrimitiveType primitive)
        {
            type = primitive?.ToSqlDataType();
        }
        else if (property.Type.Definition is IEdmEnumType enumeration)
        {
            // Enums in the "cyverex.graph" namespace are stored as bigint. Every other enum is
            // stored as nvarchar(128).
            if (enumeration.Namespace.Is("cyverex.graph"))
            {
                type = "bigint";
            }
            else
            {
                type = "nvarchar(" + 128 + ")";
            }
        }
        else if (property.Type.Definition.TypeKind == EdmTypeKind.Complex || property.Type.Definition.TypeKind == EdmTypeKind.Collection)
        {
            type = "nvarchar(max)";
        }

        if (type is null)
        {
            return default;
        }

        // The type string already carries any length, so length is null. The column is always
        // nullable and has no default.
        return AddColumnInternal(property.Name, type, null);
    }

    /// <inheritdoc/>
    public virtual T RemoveColumn(string name)
    {
        // Names are matched with Is. Removing a name that is not in the list does nothing and
        // still returns the collection for chaining.
        var rem = columns.FirstOrDefault(a => a.Name.Is(name));
        if (rem is not null)
        {
            columns.Remove(rem);
        }
        return this as T;
    }

    #endregion

    #region Protected Methods

    protected IEnumerable<string> GetColumnSpecs()
    {
        return columns.Select(a => a.ToString(true));
    }

    protected IEnumerable<string> GetArgSpecs()
    {
        return columns.Select(a => a.ToString(false));
    }

    protected T AddColumnInternal(string name, string type, string length, bool nullable = true, string defaults = null, string collation = null)
    {
        return AddColumnModel(new ColumnModeler(name, type, length, nullable, defaults, collation));
    }

    /// <summary>
    /// A column whose name matches an existing one is ignored without error, so the first
    /// definition wins. For example, AddInt("A") followed by AddText("A") keeps the int column.
    /// </summary>
    protected virtual T AddColumnModel(ColumnModeler column)
    {
        if (!columns.Any(a => a.Name.Is(column.Name)))
        {
            columns.Add(column);
        }

        return this as T;
    }
    #endregion
}
