/*
 * Base for single controller restore settings, adding a read-only backup time and OS version and a
 * computed backup age. Unlike forestRecoveryDCSettings, it has no backup size or target host.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class singleDCRestoreSettings : restoreDCSettings
{
    public singleDCRestoreSettings()
    {
        objectType = "cyverex.graph.singleDCRestoreSettings";
    }

    [ReadOnly]
    public DateTime? backupDateTime
    {
        get => GetMember<DateTime?>();
        set => SetMember(value);
    }
    [Computed]
    public TimeSpan? backupAge
    {
        get => GetMember<TimeSpan?>();
        set => SetMember(value);
    }
    [ReadOnly]
    public string backupOsVersion
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
