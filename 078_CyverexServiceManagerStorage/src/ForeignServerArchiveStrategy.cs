/*
 * Archives rows to an archive database reached as a separate storage target. Rows move through the
 * data copy service, and archived ids are queried on that target by its name. The column list for
 * each table is worked out once and cached in the instance.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.SQL;

namespace Cyverex.ServiceManager.Storage
{
    public class ForeignServerArchiveStrategy : IArchiveStrategy
    {
        private readonly archiveDatabase _archive;
        private readonly IDataCopyService _dataCopyService;
        private readonly IDatabaseCommands _databaseCommands;
        /// <summary>
        /// Case-insensitive keys let "Orders" and "orders" share one cached column list.
        /// </summary>
        private readonly Dictionary<string, string[]> _tableColumns = new(StringComparer.InvariantCultureIgnoreCase);

        public ForeignServerArchiveStrategy(IDataCopyService dataCopyService, IDatabaseCommands databaseCommands,
            archiveDatabase archive)
        {
            _dataCopyService = dataCopyService;
            _databaseCommands = databaseCommands;
            _archive = archive;
        }

        private async Task<IEnumerable<string>> GetTableColumnsToCopy(string tableName)
        {
            if (!_tableColumns.TryGetValue(tableName, out var columnNames))
            {
                // Asks the copy service for the columns to copy between the source table and the
                // same-named table on the archive target; a null source means the default storage.
                columnNames = (await _dataCopyService.GetCommonColumnsToCopyAsync(null,
                    tableName, _archive.GetDatabaseTargetName(),
                    tableName)).ToArray();
                _tableColumns.Add(tableName, columnNames);
            }
            return columnNames;
        }

        public async Task CopyAsync(string tableName, IEnumerable<CommandCondition> conditions,
            ITransactionScope? scope = null)
        {
            var columns = await GetTableColumnsToCopy(tableName);
            // The conditions are joined with AndJoin into a single filter, and cleanup is set to
            // false.
            await _dataCopyService.CopyAsync(null, tableName, _archive.GetDatabaseTargetName(),
                tableName, columns, conditions.AndJoin(), cleanup: false);
        }

        public async Task<IEnumerable<Guid>> GetTargetRecordIds(string tableName, IEnumerable<CommandCondition> conditions)
        {
            // The joined conditions are embedded directly in the SQL text, and the table name is
            // wrapped in brackets.
            var commandText = $"SELECT id FROM [{tableName}] WHERE {conditions.AndJoin()}";
            // Passing the archive's target name runs the query against the archive storage instead
            // of the default one.
            var result = await _databaseCommands.CreateQueryRequest()
               .QueryAsync<Guid>(new Query(commandText), storage: _archive.GetDatabaseTargetName());
            return result;
        }
    }
}
