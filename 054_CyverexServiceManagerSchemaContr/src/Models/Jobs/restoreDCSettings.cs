/*
 * Abstract base for controller restore settings. It adds the System-marked recovery method, a soft
 * link to the recovery system job, and the controller's original IP address and OS version.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

// base type for specialized DC settings

public abstract class restoreDCSettings : dCJobSettings
{
    /// <summary>
    /// Runs only as part of a subclass constructor, which runs after it; every subclass shown sets
    /// its own objectType, replacing this one.
    /// </summary>
    public restoreDCSettings()
    {
        objectType = "cyverex.graph.restoreDCSettings";
    }
    [System]
    public controllerRecoveryMethod recoveryMethod
    {
        get => GetMember<controllerRecoveryMethod>();
        set => SetMember(value);
    }

    [System]
    public softLink dCRecoverySystemJob
    {
        get => GetMember<softLink>();
        set => SetMember(value);
    }

    [System]
    public string originalIpAddress
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    [System]
    public string originalOsVersion
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
