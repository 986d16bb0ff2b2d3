namespace Cyverex.ServiceManager.Storage.Contracts;

/// <summary>
/// Describes the index.
/// </summary>
public interface IIndexModeler
{
    /// <summary>
    /// Gets the parent database.
    /// </summary>
    IDatabaseModeler Database { get; }

    /// <summary>
    /// Gets the index name.
    /// </summary>
    string IndexName { get; }

    /// <summary>
    /// Gets the parent table name
    /// </summary>
    string TableName { get; }

    /// <summary>
    /// Adds included columns to index.
    /// </summary>
    /// <param name="columns">The column names to include.</param>
    /// <returns>The index definition.</returns>
    IIndexModeler Include(params string[] columns);

    /// <summary>
    /// Ignores duplicate keys.
    /// </summary>
    /// <returns>The index definition.</returns>
    IIndexModeler IgnoreDuplicates();

    /// <summary>
    /// Filtes the index content.
    /// </summary>
    /// <param name="expression">The filtering expression.</param>
    /// <returns>The index definition.</returns>
    IIndexModeler Condition(string expression);

    /// <summary>
    /// Deletes the index.
    /// </summary>
    void Drop();
}
