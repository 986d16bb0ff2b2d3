/*
 * Holds two settable time limits, defaulting to four minutes for sync waits and two minutes for
 * idle waits.
 */
using System;

namespace Cyverex.ServiceManager.AzureSync.Contracts;

public sealed class AzureSyncSettings
{
    public TimeSpan SyncWaitTimeout
    {
        get;
        set;
    } = TimeSpan.FromMinutes(4);

    public TimeSpan IdleWaitTimeout
    {
        get;
        set;
    } = TimeSpan.FromMinutes(2);
}
