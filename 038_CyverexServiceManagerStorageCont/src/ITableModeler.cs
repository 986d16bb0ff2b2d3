using System;

namespace Cyverex.ServiceManager.Storage.Contracts;

/// <summary>
/// Describes the table.
/// </summary>
public interface ITableModeler : IColumnCollection<ITableModeler>
{
    /// <summary>
    /// Gets the parent definition.
    /// </summary>
    IDatabaseModeler Database { get; }

    /// <summary>
    /// Gets the table name.
    /// </summary>
    string TableName { get; }

    /// <summary>
    /// Adss inheritance support.
    /// </summary>
    /// <returns>The table.</returns>
    ITableModeler AddInheritance();

    /// <summary>
    /// Adss versioning support.
    /// </summary>
    /// <returns>The table.</returns>
    ITableModeler AddVersioning();

    /// <summary>
    /// Adds json property.
    /// </summary>
    /// <returns>The table.</returns>
    ITableModeler AddJson();

    /// <summary>
    /// Adss objectType computed property.
    /// </summary>
    /// <returns>The table.</returns>
    ITableModeler AddObjectType();

    /// <summary>
    /// Adss objectType computed property.
    /// </summary>
    /// <returns>The table.</returns>
    ITableModeler AddComputedObjectType(string type);

    /// <summary>
    /// Adss name column.
    /// </summary>
    /// <returns>The table.</returns>
    ITableModeler AddName(int length = 450);

    /// <summary>
    /// Adss identity column.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>The collection.</returns>
    ITableModeler AddIdentity(string name);

    /// <summary>
    /// Set primary key.
    /// </summary>
    /// <returns>The collection.</returns>
    ITableModeler SetPimaryKey(string name);
    /// <summary>
    /// Adss index.
    /// </summary>
    /// <param name="name">The index name.</param>
    /// <param name="unique">True if is unique key; otherwise false.</param>
    /// <param name="columns">The columns that forms index.</param>
    /// <returns>The table.</returns>
    ITableModeler AddIndex(string name, bool unique, params string[] columns);

    /// <summary>
    /// Adds index. 
    /// </summary>
    /// <param name="name">The index name.</param>
    /// <param name="unique">True if is unique key; otherwise false.</param>
    /// <param name="columns">The columns that forms index.</param>
    /// <returns>The index collection.</returns>
    IIndexModeler AddIndexWithOptions(string name, bool unique, params string[] columns);

    /// <summary>
    /// Adds index.
    /// </summary>
    /// <param name="unique">True if is unique key; otherwise false.</param>
    /// <param name="columns">The columns that forms index.</param>
    /// <returns>The index collection.</returns>
    IIndexModeler AddIndexWithOptions(bool unique, params string[] columns);

    /// <summary>
    /// Adss index.
    /// </summary>
    /// <param name="columns">The columns that forms index.</param>
    /// <returns>The table.</returns>
    ITableModeler AddIndex(params string[] columns);

    /// <summary>
    /// Enables column store indexing.
    /// </summary>
    /// <returns>The table.</returns>
    ITableModeler AddColumnStore();
    /// <summary>
    /// Adss unique index.
    /// </summary>
    /// <param name="columns">The columns that forms index.</param>
    /// <returns>The table.</returns>
    ITableModeler AddUniqueIndex(params string[] columns);

    /// <summary>
    /// Adss trigger.
    /// </summary>
    /// <param name="name">The trigger name.</param>
    /// <param name="ops">The trigger operation.</param>
    /// <param name="body">The trigger body.</param>
    /// <returns>The table definition.</returns>
    ITableModeler AddTrigger(string name, TriggerOperation ops, string body);

    /// <summary>
    /// Adss rawSql command.
    /// </summary>
    /// <param name="cmd">The command string.</param>
    /// <param name="condition">The condition expression.</param>
    /// <returns>The table definition.</returns>
    ITableModeler RawCommand(string cmd, Func<bool> condition = default);

    /// <summary>
    /// Adds rawSql command.
    /// </summary>
    /// <param name="cmd">The command string.</param>
    /// <param name="condition">The condition expression.</param>
    /// <returns>The table definition.</returns>
    ITableModeler RawUpdateCommand(string cmd, Func<bool> condition = default);

    /// <summary>
    /// Remopves column contraints.
    /// </summary>
    /// <param name="columnName">The column name.</param>
    /// <returns>The table.</returns>
    ITableModeler RemoveColumnContraints(string columnName);

    /// <summary>
    /// Rename column.
    /// </summary>
    /// <param name="oldColumn">The column to rename.</param>
    /// <param name="newColumn">The new column name./</param>
    /// <returns>The table.</returns>
    ITableModeler RenameColumn(string oldColumn, string newColumn);

    /// <summary>
    /// Modifies column. Adds new column if not existing.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="length">The column length.</param>
    /// <param name="nullable">The column null-ability.</param>
    /// <param name="caseSensitive">The case sensitive indicator.</param>
    /// <returns>The table.</returns>
    ITableModeler SetTextColumn(string name, int length = int.MaxValue, bool nullable = true, bool caseSensitive = default);

    /// <summary>
    /// Sets column default value.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="defaults">The default value.</param>
    /// <returns>The table.</returns>
    ITableModeler SetColumnDefault(string name, string defaults);

    /// <summary>
    /// Deletes the table.
    /// </summary>
    void Drop();
}
