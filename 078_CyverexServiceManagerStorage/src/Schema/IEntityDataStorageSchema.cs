using Cyverex.ServiceManager.Storage.Contracts;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Storage.Schema
{
    /// <summary>
    /// Information about a repository schema.
    /// </summary>
    public interface IEntityDataStorageSchema
    {
        /// <summary>
        /// Gets the table name.
        /// </summary>
        string TableName { get; }

        /// <summary>
        /// Gets the columns.
        /// </summary>
        IList<TableColumn> Columns { get; }

        /// <summary>
        /// Gets the specific column by name.
        /// </summary>
        /// <param name="name">The column name.</param>
        /// <returns>The <see cref="TableColumn" />.</returns>
        TableColumn GetColumn(string name);
    }
}
