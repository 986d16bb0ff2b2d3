/*
 * Adds two things to restoreDCSettings: the target host that forest recovery acts on, which is
 * marked Required, and read-only facts about the chosen backup, namely its time, OS version and
 * size, with its age held as a computed value.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

// base type for specialized DC settings in forest recovery

public class forestRecoveryDCSettings : restoreDCSettings
{
    public forestRecoveryDCSettings()
    {
        objectType = "cyverex.graph.forestRecoveryDCSettings";
    }

    [Required]
    public string targetHostName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }




    [ReadOnly]
    public DateTime? backupDateTime
    {
        get => GetMember<DateTime?>();
        set => SetMember(value);
    }
    /// <summary>
    /// A nullable TimeSpan, so "no age" stays distinct from an age of zero.
    /// </summary>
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
    [ReadOnly]
    public long? backupSize
    {
        get => GetMember<long?>();
        set => SetMember(value);
    }
}
