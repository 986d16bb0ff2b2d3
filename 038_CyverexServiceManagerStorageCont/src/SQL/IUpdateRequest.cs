using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL
{
    /// <summary>
    /// Composes and executes updates.
    /// </summary>
    public interface IUpdateRequest : IParameterizedRequest
    {
        /// <summary>
        /// Executes the update as async.
        /// </summary>
        /// <param name="conditions">The conditions to use.</param>
        /// <param name="tableName">The target table name.</param>
        /// <param name="scope">The transaction scope to use.</param>
        /// <param name="source">The source table of the update.</param>
        Task ExecuteAsync(IEnumerable<CommandCondition> conditions,
            string tableName, ITransactionScope scope, string source = null);


        /// <summary>
        /// Executes the update as async.
        /// </summary>
        /// <param name="conditions">The conditions to use.</param>
        /// <param name="tableName">The target table name.</param>
        /// <param name="source">The source table of the update.</param>
        Task ExecuteAsync(IEnumerable<CommandCondition> conditions,
            string tableName, string source = null);
    }
}
