using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

/// <summary>
/// Wrapper around a Transactional scope.
/// </summary>
public interface ITransactionScope : IDisposable
{
    /// <summary>
    /// Begins the transactional scope.
    /// </summary>
    /// <returns></returns>
    Task BeginAsync(string storage = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a value indicating whether the transaction is open.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// The underlying connection.
    /// </summary>
    SqlConnection Connection { get; }

    /// <summary>
    /// The underlying transaction.
    /// </summary>
    SqlTransaction Transaction { get; }

    /// <summary>
    /// Commits the transaction.
    /// </summary>
    void Commit();
}
