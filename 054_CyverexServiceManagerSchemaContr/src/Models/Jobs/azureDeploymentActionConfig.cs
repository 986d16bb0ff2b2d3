/*
 * Holds the inputs of a workflow action that deploys a recovery site on Azure. These are soft
 * links to an existing site, a recovery plan and a subscription, plus the site's name, region,
 * resource group, VM size, network addresses, admin credentials and what to do with a failed site.
 * Every property reads and writes through the inherited GetMember and SetMember calls, with no
 * backing field.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class azureDeploymentActionConfig : workflowActionConfig
{
    public azureDeploymentActionConfig()
    {
        objectType = "cyverex.graph.azureDeploymentActionConfig";
    }

    public softLink existingSite
    {
        get => GetMember<softLink>();
        set => SetMember(value);
    }
    public softLink recoveryPlan
    {
        get => GetMember<softLink>();
        set => SetMember(value);
    }
    public softLink subscription
    {
        get => GetMember<softLink>();
        set => SetMember(value);
    }
    public string siteName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string region
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string resourceGroup
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string vmSize
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    /// <summary>
    /// Kept as a single string, the same shape as vnetAddresses on recoverySiteSettings.
    /// </summary>
    public string vnetAddresses
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string adminUserName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    /// <summary>
    /// Carries both the Confidential and Encrypted markers, as the admin password on
    /// recoverySiteSettings does.
    /// </summary>
    [Confidential]
    [Encrypted]
    public string adminPassword
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public recoverySiteAccess siteAccessType
    {
        get => GetMember<recoverySiteAccess>();
        set => SetMember(value);
    }
    public failedSiteAction failedSiteAction
    {
        get => GetMember<failedSiteAction>();
        set => SetMember(value);
    }
    public bool deployOnVerification
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }

}
