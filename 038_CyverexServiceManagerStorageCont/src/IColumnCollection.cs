using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.Contracts;

/// <summary>
/// Describes the column collection for a table or procedure.
/// </summary>
public interface IColumnCollectionModeler
{
    /// <summary>
    /// Gets the table definition.
    /// </summary>
    ITableModeler Table { get; }

    /// <summary>
    /// Adds new column to collection.
    /// </summary>
    /// <param name="name">The new column name.</param>
    /// <param name="type">The new column type.</param>
    /// <param name="length">The new column length.</param>
    /// <param name="nullable">The new column nullable indicator.</param>
    /// <param name="defaults">The new column default value.</param>
    /// <returns>The column collection.</returns>
    IColumnCollectionModeler Add(string name, string type, string length, bool nullable, string defaults);

    /// <summary>
    /// Adds a new text column to the collection with specified name and length. Optionally, the column can be nullable.
    /// </summary>
    /// <param name="name">The name of the new text column to add.</param>
    /// <param name="length">THe length of the new text column to add.</param>
    /// <param name="nullable">Whether the new column is nullable or not.</param>
    /// <returns>The collection.</returns>
    IColumnCollectionModeler AddText(string name, string length = "max", bool nullable = true);

    /// <summary>
    /// Adds new date column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="nullable">True if column can have null value; otherwise false.</param>
    /// <param name="defaults">The default value.</param>
    /// <returns>The column collection.</returns>
    IColumnCollectionModeler AddDate(string name, bool nullable = false, string defaults = null);

    /// <summary>
    /// Adds new bool column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="nullable">True if column can have null value; otherwise false.</param>
    /// <returns>The column collection.</returns>
    IColumnCollectionModeler AddBool(string name, bool nullable = false);

    /// <summary>
    /// Adds new uniqueidentifier column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="nullable">True if column can have null value; otherwise false.</param>
    /// <param name="defaults">The default value.</param>
    /// <returns>The column collection.</returns>
    IColumnCollectionModeler AddGuid(string name, bool nullable = false, string defaults = null);

    /// <summary>
    /// Adds new int column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="nullable">True if column can have null value; otherwise false.</param>
    /// <param name="defaults">The default value.</param>
    /// <returns>The column collection.</returns>
    IColumnCollectionModeler AddInt(string name, bool nullable = false, string defaults = null);

    /// <summary>
    /// Adds new computed column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="expression">The computed expression.</param>
    /// <param name="persisted">True if cumputed column should be persisted.</param>
    /// <returns>The column collection.</returns>
    IColumnCollectionModeler AddComputed(string name, string expression, bool persisted = false);
}

/// <summary>
/// Uses a self-referencing generic so every Add call returns the concrete modeler type and calls
/// can be chained.
/// </summary>
public interface IColumnCollection<T>
    where T : IColumnCollection<T>
{
    /// <summary>
    /// Adds new text column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="length">THe column length.</param>
    /// <param name="nullable">True if column can have null value; otherwise false.</param>
    /// <param name="defaults">The default value.</param>
    /// <returns>The column collection.</returns>
    T AddText(string name, int? length = int.MaxValue, bool nullable = true, string defaults = default);

    /// <summary>
    /// Adds new case sensitive text column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="length">THe column length.</param>
    /// <param name="nullable">True if column can have null value; otherwise false.</param>
    /// <param name="defaults">The default value.</param>
    /// <returns>The column collection.</returns>
    T AddCSText(string name, int? length = int.MaxValue, bool nullable = true, string defaults = default);

    /// <summary>
    /// Adds new date column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="nullable">True if column can have null value; otherwise false.</param>
    /// <param name="defaults">The default value.</param>
    /// <returns>The column collection.</returns>
    T AddDate(string name, bool nullable = false, string defaults = default);

    /// <summary>
    /// Adds new bool column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="nullable">True if column can have null value; otherwise false.</param>
    /// <param name="defaults">The default value.</param>
    /// <returns>The column collection.</returns>
    T AddBool(string name, bool nullable = false, bool? defaults = default);

    /// <summary>
    /// Adds new uniqueidentifier column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="nullable">True if column can have null value; otherwise false.</param>
    /// <param name="defaults">The default value.</param>
    /// <returns>The column collection.</returns>
    T AddGuid(string name, bool nullable = false, string defaults = default);

    /// <summary>
    /// Adds new int column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="nullable">True if column can have null value; otherwise false.</param>
    /// <param name="defaults">The default value.</param>
    /// <returns>The column collection.</returns>
    T AddInt(string name, bool nullable = false, int? defaults = default);

    /// <summary>
    /// Adds new enum column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="nullable">True if column can have null value; otherwise false.</param>
    /// <param name="defaults">The default value.</param>
    /// <returns>The column collection.</returns>
    T AddEnum<E>(string name, bool nullable = false, E? defaults = default) where E : struct, Enum;

    /// <summary>
    /// Adds new int64 column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="nullable">True if column can have null value; otherwise false.</param>
    /// <param name="defaults">The default value.</param>
    /// <returns>The column collection.</returns>
    T AddInt64(string name, bool nullable = false, long? defaults = default);

    /// <summary>
    /// Adds new computed column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="expression">The computed expression.</param>
    /// <param name="persisted">True if cumputed column should be persisted.</param>
    /// <returns>The column collection.</returns>
    T AddComputed(string name, string expression, bool persisted = false);

    /// <summary>
    /// Adds new binary column to the collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="length">THe column length.</param>
    /// <returns>The column collection.</returns>
    T AddBinary(string name, int? length = int.MaxValue);

    /// <summary>
    /// Remove column to collection.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <returns>The column collection.</returns>
    T RemoveColumn(string name);

    /// <summary>
    /// Add new column to collection from edm property.
    /// </summary>
    /// <param name="property">The edm property.</param>
    /// <returns>The column collection.</returns>
    T Add(IEdmProperty property);
}
