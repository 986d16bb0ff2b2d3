/*
 * Buffers rows in memory through a BulkSourceReader and then streams them into one SQL Server
 * table with SqlBulkCopy, inside a transaction the caller supplies. Callers add rows with AddRow
 * and SetValue, then call ExecuteAsync, where the same reader serves as the data source for the
 * bulk copy. Any exception raised during execution is passed to the error translator, and the
 * translated exception is what callers receive.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.SQL;

public class BulkCopyRequest : IBulkCopyRequest
{
    private readonly IStorageErrorTranslator errorTranslator;
    private readonly IPerfCounterService perfCounterService;
    private readonly IFactory<ICommandRequest> commandFactory;
    /// <summary>
    /// Owned by this instance, it holds every row and value added through AddRow and SetValue until
    /// ExecuteAsync reads it.
    /// </summary>
    private readonly BulkSourceReader sourceReader = new BulkSourceReader();
    private readonly IDatabaseMetadata databaseMetadata;
    private readonly ILog logger;

    public BulkCopyRequest(ILog logger, IStorageErrorTranslator errorTranslator, IDatabaseMetadata databaseMetadata, IFactory<ICommandRequest> commandFactory, IPerfCounterService perfCounterService)
    {
        this.errorTranslator = errorTranslator;
        this.perfCounterService = perfCounterService;
        this.commandFactory = commandFactory;
        this.databaseMetadata = databaseMetadata;
        this.logger = logger;
    }

    public int AddRow()
    {
        return sourceReader.AddRow();
    }

    public void SetValue(string name, object value)
    {
        sourceReader.SetValue(name, value);
    }

    public void SetValue(PropDefinition propDef, object value)
    {
        sourceReader.SetValue(propDef, value);
    }

    public async Task ExecuteAsync(string tableName, ITransactionScope scope)
    {
        try
        {
            // The trace flag is attempted only outside Azure; a failure is logged as a warning and
            // the copy still proceeds.
            if (!databaseMetadata.IsAzure)
            {
                var commandRequest = commandFactory.CreateInstance();
                try
                {
                    await commandRequest.ExecuteAsync("DBCC TRACEON(692)", scope, 0, "Other");
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to set trace flag 692: " + ex.Message);
                }
            }

            using IPerfCounter counter = perfCounterService.CreateStorageCounter(tableName, requestType.create);
            // CheckConstraints makes the server enforce the table's check constraints on the
            // bulk-inserted rows.
            SqlBulkCopyOptions Options = SqlBulkCopyOptions.CheckConstraints;
            // Using the scope's connection and transaction ties the inserted rows to the caller's
            // commit or rollback.
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(scope.Transaction.Connection, Options, scope.Transaction))
            {
                // Batch size is capped at 4000: a RecordsAffected of 250 gives 250, and 10,000
                // gives 4000.
                bulkCopy.BatchSize = Math.Min(sourceReader.RecordsAffected, 4000);
                // A timeout of 0 means no time limit.
                bulkCopy.BulkCopyTimeout = 0;
                bulkCopy.DestinationTableName = tableName;

                // Each buffered column is mapped to the destination column with the same name.
                foreach (string column in sourceReader.Colums)
                {
                    bulkCopy.ColumnMappings.Add(column, column);
                }

                await bulkCopy.WriteToServerAsync(sourceReader);

                counter.AddProcessedItems(bulkCopy.RowsCopied);
            }
        }
        catch (Exception e)
        {
            throw errorTranslator.Translate(e);
        }
    }
}
