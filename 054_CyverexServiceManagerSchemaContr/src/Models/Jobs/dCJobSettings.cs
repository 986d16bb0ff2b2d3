/*
 * Settings shared by per-controller job settings: the controller's site, forest and domain names,
 * agent deployment choice, execution history, last verification outcome and local backup path.
 * backupDCSettings and restoreDCSettings derive from it, so a member added here appears on every
 * backup and restore settings type below them.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;


public class dCJobSettings : jobSettings
{
    public dCJobSettings()
    {
        objectType = "cyverex.graph.dCJobSettings";
    }

    [System]
    public string siteName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    [System]
    public string forestName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    [System]
    public string domainName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public agentDeploymenOption agentDeploymentSetting
    {
        get => GetMember<agentDeploymenOption>();
        set => SetMember(value);
    }
    /// <summary>
    /// Assigning replaces the stored array, and no add method exists here, so a caller appends an
    /// entry by building a new array.
    /// </summary>
    public jobRecord[] executionHistory
    {
        get => GetMember<jobRecord[]>();
        set => SetMember(value);
    }


    /// <summary>
    /// lastVerificationMessages and lastVerificationStatus carry the System marker, while
    /// lastVerificationPath next to them does not.
    /// </summary>
    [System]
    public executionMessage[] lastVerificationMessages
    {
        get => GetMember<executionMessage[]>();
        set => SetMember(value);
    }
    [System]
    public executionResult lastVerificationStatus
    {
        get => GetMember<executionResult>();
        set => SetMember(value);
    }
    public string lastVerificationPath
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string localBackupPath
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public replicationOption replicationOption
    {
        get => GetMember<replicationOption>();
        set => SetMember(value);
    }
}
