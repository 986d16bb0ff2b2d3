/*
 * Archives rows when the archive database is on the same server, using a single INSERT ... SELECT
 * from the source table into the same-named table behind a database prefix, and reads archived ids
 * through that prefix. The column list is the intersection of the non-computed, non-identity
 * columns of both tables, read from the sys catalog views and cached per table for the instance's
 * lifetime. A copy runs in the caller's transaction scope when one is given, and otherwise in a
 * scope created just for that copy.
 */
using log4net;
using System.Data.Common;
using System.Data;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.SQL;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Storage;

public class SameServerArchiveStrategy : IArchiveStrategy
{
    private archiveDatabase _archive;
    private string _archiveDbPrefix;
    private readonly IDatabaseCommands _databaseCommands;
    private readonly ILog _logger;
    private IArchiveDatabaseService _archiveService;
    private Dictionary<string, string> _tableColumns = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

    public SameServerArchiveStrategy(ILog logger, IDatabaseCommands databaseCommands, IArchiveDatabaseService archiveService, archiveDatabase archive)
    {
        _databaseCommands = databaseCommands;
        _archiveService = archiveService;
        _archive = archive;
        // The prefix is built once from the archive record and placed before the table names in
        // every archive-side statement.
        _archiveDbPrefix = archiveService.BuildDbPrefix(archive);
        _logger = logger;
    }

    private async Task<string> GetTableColumnsToCopy(string tableName)
    {
        if (!_tableColumns.TryGetValue(tableName, out string? columns))
        {

            // The "sys." scope reads the current database's catalog, while the next line builds
            // the same prefix with "sys" to read the archive database's catalog.
            var srcColNames = await GetTableColumns(tableName, "sys.");
            var archiveColNames = await GetTableColumns(tableName, _archiveService.BuildDbPrefix(_archive, "sys"));
            // Columns found on only one side are dropped. Example: source {id,name,extra} and
            // archive {id,name} give "[id],[name]".
            var copiedColumns = archiveColNames.Intersect(srcColNames);
            columns = string.Join(",", copiedColumns.Select(x => "[" + x + "]"));
            _tableColumns.Add(tableName, columns);
        }
        return columns;
    }
    private async Task<IEnumerable<string>> GetTableColumns(string table, string scope)
    {

        // Computed and identity columns are excluded because they cannot take inserted values, and
        // the table name has its quotes doubled for the string literal.
        var cmdText = "SELECT c.name " + "\n" +
        $"FROM {scope}columns AS c JOIN {scope}tables AS t " + "\n" +
        "ON c.object_id = t.object_id " + "\n" +
        $"WHERE t.name = '{table?.Replace("'", "''")}' AND c.is_computed = 0 AND c.is_identity = 0 " + "\n";

        var columns = await _databaseCommands.CreateQueryRequest()
               .QueryAsync<string>(new Query(cmdText));
        return columns;
    }

    public async Task CopyAsync(string tableName, IEnumerable<CommandCondition> conditions, ITransactionScope? scope = null)
    {
        var columns = await GetTableColumnsToCopy(tableName);
        if (scope != null)
        {
            await CopyDataSafeAsync(tableName, columns, conditions, scope);
        }
        else
        {
            // The local scope is disposed when the copy finishes or throws.
            using (var localScope = await _databaseCommands.CreateTransactionScopeAsync())
            {
                await CopyDataSafeAsync(tableName, columns, conditions, localScope.Instance);
            }
        }
    }

    public async Task<IEnumerable<Guid>> GetTargetRecordIds(string tableName, IEnumerable<CommandCondition> conditions)
    {
        // The conditions are embedded in the SQL, and the query runs on the current connection
        // through the archive prefix.
        string commandText = $"SELECT id FROM {_archiveDbPrefix}[{tableName}] WHERE {conditions.AndJoin()}";
        var result = await _databaseCommands.CreateQueryRequest()
           .QueryAsync<Guid>(new Query(commandText));
        return result;
    }
    private async Task CopyDataSafeAsync(string tableName, string columns,
        IEnumerable<CommandCondition> conditions, ITransactionScope scope)
    {
        var conditionString = conditions.AndJoin();
        // The same column list in both the INSERT and the SELECT keeps the columns in matching
        // positions.
        string insertCommand = $"INSERT INTO {_archiveDbPrefix}[{tableName}]({columns}) SELECT {columns} FROM [{tableName}] WHERE {conditionString}  \n" ;
        var result = await _databaseCommands.ExecuteCommandAsync(insertCommand, scope);
        // Null-conditional access keeps the log line working if the command returns no result.
        _logger.Info($"Archive: copied {result?.AffectedRows} items from {tableName} to {_archiveDbPrefix} Time: {result?.ExecutionTime}");
    }
 }
