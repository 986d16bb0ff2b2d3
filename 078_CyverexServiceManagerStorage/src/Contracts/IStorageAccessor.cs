/*
 * Contract that grants locks or access on the whole storage or on one named table, each returned
 * as an IDisposable for the caller to dispose.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts;

[SuppressMessage("ReSharper", "UnusedParameter.Global")]
public interface IStorageAccessor
{
    Task<IDisposable> LockStorageAsync();

    Task<IDisposable> LockTableAsync(string table);
    Task<IDisposable> AccessStorageAsync(string lockerName = null);

    Task<IDisposable> AccessTableAsync(string table);
}
