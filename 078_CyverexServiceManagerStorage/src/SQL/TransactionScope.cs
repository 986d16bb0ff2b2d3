/*
 * Wraps one SQL connection and its transaction so that callers can run several commands together.
 * BeginAsync opens the connection through the connection service and starts the transaction, which
 * callers then reach through Connection and Transaction. Commit finishes the transaction, and
 * Dispose releases both the transaction and the connection. The scope must be begun before
 * Connection and Transaction are used, and disposing it without Commit disposes an uncommitted
 * transaction.
 */
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Dapper;
using Cyverex.ServiceManager.Storage.Contracts.SQL;

namespace Cyverex.ServiceManager.Storage.SQL;

public class TransactionScope : ITransactionScope
{
    /// <summary>
    /// Records the allocation time, which appears in the log only to identify the scope when Commit
    /// finds it already closed.
    /// </summary>
    private readonly DateTime allocated = DateTime.Now;
    private readonly ILog logger;
    private readonly IDatabaseConnectionService connectionFactory;
    private readonly IPerfCounterService perfCounterService;
    private bool freed;
    private Microsoft.Data.SqlClient.SqlTransaction? transaction;
    private Microsoft.Data.SqlClient.SqlConnection? connection;

    public TransactionScope(IDatabaseConnectionService connectionFactory, IPerfCounterService perfCounterService,
        ILog logger)
    {
        this.logger = logger;
        this.connectionFactory = connectionFactory;
        this.perfCounterService = perfCounterService;
    }

    /// <summary>
    /// The finalizer only marks the scope as freed; on this path the managed connection and
    /// transaction are not touched.
    /// </summary>
    ~TransactionScope()
    {
        Free(false);
    }

    public async Task BeginAsync(string? storage = null, CancellationToken cancellationToken = default)
    {
        try
        {
            connection = await connectionFactory.OpenAsync(storage);
            var dbTransaction = await connection.BeginTransactionAsync(cancellationToken);

            // If the provider returns a transaction of another type, the cast leaves Transaction
            // null, and Commit then returns without committing.
            transaction = dbTransaction as Microsoft.Data.SqlClient.SqlTransaction;
        }
        catch (Exception e)
        {
            logger.Info("Failed to allocate transaction scope", e);
            // The connection may already be open when BeginTransactionAsync fails, so it is
            // disposed before the exception is rethrown.
            connection?.Dispose();
            throw;
        }
    }

    public Microsoft.Data.SqlClient.SqlConnection? Connection => connection;

    public Microsoft.Data.SqlClient.SqlTransaction? Transaction => transaction;

    /// <summary>
    /// After a commit, the transaction no longer reports a connection, so this becomes false.
    /// </summary>
    public bool IsOpen => transaction?.Connection != null;

    public void Commit()
    {
        try
        {
            if (!IsOpen)
                logger.Error($"Transaction {allocated} is already commited");

            if (transaction == null) return;

            using var counter = perfCounterService.CreateStorageCounter("Transaction commit", requestType.batch);
            transaction?.Commit();
            counter.AddProcessedItems(1);
        }
        catch (Exception e)
        {
            logger.Info("Failed to commit transaction", e);
            throw;
        }
    }

    public void Dispose()
    {
        Free(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The freed flag makes this run at most once. The transaction is disposed before its
    /// connection, and a failure in either disposal is ignored.
    /// </summary>
    protected virtual void Free(bool disposing)
    {
        if (freed)
            return;

        if (disposing)
        {
            try
            {
                transaction?.Dispose();
                transaction = null;
            }
            catch
            {
            }


            try
            {
                connection?.Dispose();
                connection = null;
            }
            catch
            {
            }
        }

        freed = true;
    }
}
