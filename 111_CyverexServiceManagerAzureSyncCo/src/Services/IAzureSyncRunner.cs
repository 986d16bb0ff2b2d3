/*
 * Declares the contract for starting an asynchronous sync of a set of domain ids and exposing its
 * timeout; the messages argument defaults to null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Logging.Contracts;

namespace Cyverex.ServiceManager.AzureSync.Contracts.Services;

public interface IAzureSyncRunner
{
    Task StartDomainSyncAsync(IEnumerable<string> domainIds, IActionMessages messages = null);

    TimeSpan SyncTimeout
    {
        get;
    }
}
