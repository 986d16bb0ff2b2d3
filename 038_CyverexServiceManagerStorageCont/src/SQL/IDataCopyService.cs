using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL
{
    /// <summary>
    /// Copies data across databases by streaming.
    /// </summary>
    public interface IDataCopyService
    {
        /// <summary>
        /// Copies tables or queries asynchronously between databases using the file stream API.
        /// </summary>
        /// <param name="source">A query or table source.</param>
        /// <param name="target">The target table.</param>
        /// <param name="cleanup">If target needs to be cleaned up before the operation.</param>
        /// <param name="extraValues">extra values of type IDictionary.</param>
        Task CopyAsync(string source, string target, bool cleanup = true, IEnumerable<Dictionary<string, object>> extraValues = null);


        /// <summary>
        /// Copies data from a query to a target table columns
        /// </summary>
        /// <param name="expression">A query returning no less than the listed columns.</param>
        /// <param name="target">The target table.</param>
        /// <param name="columns">The target table column listing.</param>
        /// <param name="cleanup">If target needs to be cleaned up before the operation.</param>
        /// <param name="extraValues">extra values of type IDictionary to adding to copied rows.</param>
        Task CopyAsync(string expression, string target, IEnumerable<string> columns, bool cleanup = true, IEnumerable<Dictionary<string, object>> extraValues = null);

        /// <summary>
        /// Copies an IDictionary list into a target table.
        /// </summary>
        /// <param name="values">A list of values.</param>
        /// <param name="target">The target table.</param>
        /// <param name="columns">Columns to use for target table.</param>
        Task CopyAsync(IEnumerable<IDictionary<string, object>> values, string target, IEnumerable<string> columns);


        /// <summary>
        /// Gets common non-computed columns to copy from source table to target table.
        /// </summary>
        /// <param name="sourceStorage">The source storage.</param>
        /// <param name="sourceTable">The source table.</param>
        /// <param name="targetStorage">The target storage.</param>
        /// <param name="targetTable">The target table.</param>
        /// <returns></returns>
        Task<IEnumerable<string>> GetCommonColumnsToCopyAsync(string sourceStorage, string sourceTable, string targetStorage, string targetTable);


        /// <summary>
        /// Copies from table to table.
        /// </summary>
        /// <param name="sourceStorage">The source storage.</param>
        /// <param name="sourceTable">The source table.</param>
        /// <param name="targetStorage">The target storage.</param>
        /// <param name="targetTable">The target table.</param>
        /// <param name="filter">The filter by id (optional).</param>
        /// <param name="cleanup">If the target table should be cleaned up first.</param>
        /// <param name="excludedColumns">Source columns to exclude in the copy.</param>
        /// <param name="token">If there is a cancellation signalled.</param>
        Task CopyAsync(string sourceStorage, string sourceTable, string targetStorage, string targetTable, string filter, bool cleanup, IEnumerable<string> excludedColumns, CancellationToken token = default);


        /// <summary>
        /// Copies data between tables.
        /// </summary>
        /// <param name="sourceStorage">Source storage (target can not be empty).</param>
        /// <param name="sourceTable">Source table.</param>
        /// <param name="targetStorage">Optional target storage.</param>
        /// <param name="targetTable">Target table.</param>
        /// <param name="columns">The columns for both source and target.</param>
        /// <param name="filter">The filter over the source storage table.</param>
        /// <param name="cleanup">If the target table should be clean up first.</param>
        /// <param name="keepIdentity">If Id insertion should be kept when using copy.</param>
        /// <param name="token">A cancellation token signalling a cancelled request.</param>
        Task CopyAsync(string sourceStorage, string sourceTable, string targetStorage, string targetTable, IEnumerable<string> columns, string filter, bool cleanup, bool keepIdentity = true, CancellationToken token = default);


        /// <summary>
        /// Gets the columns of a table.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="storage">The storage.</param>
        /// <param name="excludeComputed">Indicator to exclude computed columns in the resultset.</param>
        /// <returns></returns>
        Task<IEnumerable<string>> GetTableColumns(string table, string storage, bool excludeComputed = false);

        /// <summary>
        /// Deletes all rows in a target table.
        /// </summary>
        /// <param name="targetStorage">The target Storage.</param>
        /// <param name="targetTable">The target table.</param>
        Task CleanTargetAsync(string targetStorage, string targetTable);
    }
}
