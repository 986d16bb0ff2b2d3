/*
 * Recovers a whole forest: controllers lists one forestRecoveryDCSettings per controller, and each
 * entry's subclass fixes its recovery method in its constructor. The job also holds host
 * credentials and a DSRM password at job level, plus the cloud recovery site used for the recovery
 * server.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

[DisplayName("Forest Recovery Job")]
public class forestRecoveryJob : activeDirectoryRecoveryJob
{
    public forestRecoveryJob()
    {
        objectType = "cyverex.graph.forestRecoveryJob";
    }

    public forestRecoveryDCSettings[] controllers
    {
        get => GetMember<forestRecoveryDCSettings[]>();
        set => SetMember(value);
    }
    [System]
    public string forestName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    // for installAD and reinstallDC recovery methods
    public string targetHostUserName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    /// <summary>
    /// Both passwords in this class carry Confidential and Encrypted, the same pair used on the
    /// per-controller members in installADFRDCSettings.
    /// </summary>
    [Confidential]
    [Encrypted]
    public string targetHostUserPassword
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    // for reinstallDC recovery method
    [Confidential]
    [Encrypted]
    public string dSRMPassword
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    // for recoveryServer
    public cloudRecoverySite recoverySite
    {
        get => GetMember<cloudRecoverySite>();
        set => SetMember(value);
    }
}
