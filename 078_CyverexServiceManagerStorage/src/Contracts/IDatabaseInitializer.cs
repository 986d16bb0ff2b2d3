/*
 * Contract for configuring, initializing and committing a database upgrade, exposing a startup
 * failure as an Exception.
 */
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDatabaseInitializer
{
    Exception StartupFailure { get; }

    Task ConfigureAsync();

    Task InitAsync();

    Task CommitUpgradeAsync();
}
