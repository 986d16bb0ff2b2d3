/*
 * Contract that runs async commands with retry and tells which exceptions count as retriable.
 */
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IStorageErrorRetry
{
    Task<T> ExecuteAsync<T>(Func<Task<T>> command);
    Task ExecuteAsync(Func<Task> command);

    bool IsRetriable(Exception error);
}
