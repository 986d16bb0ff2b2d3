/*
 * Base class for the ManagementObject wrappers. QueryWmi runs WQL against
 * root\microsoft\windows\storage, and the public Dispose forwards to each subclass's Dispose(bool)
 * and then suppresses finalization.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Management.Infrastructure;

namespace Cyverex.Agent.Backup.WMI;

public abstract class WmiStorage : IDisposable
{
    protected abstract void Dispose(bool disposing);

    /// <summary>
    /// This runs lazily: nothing is queried, or written to the console, until the caller starts
    /// enumerating.
    /// </summary>
    public static IEnumerable<ManagementObject> QueryWmi(string query)
    {
        var scope = new ManagementScope(@"root\microsoft\windows\storage");
        Console.WriteLine(query);
        var searcher = new ManagementObjectSearcher(scope, new WqlObjectQuery(query));

        foreach (ManagementObject obj in searcher.Get())
        {
            yield return obj;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
