/*
 * Reports, as a bad-request error, that a sync is already running on the given host, formatting
 * the host into a resource message and keeping the inner exception.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.AzureSync.Contracts.Exceptions;

public class SyncAlreadyRunsException : BadRequestException
{
    public SyncAlreadyRunsException(string host, Exception inner)
        : base(string.Format(Errors.Sync_AlreadyRunning, host), inner)
    {
    }
}
