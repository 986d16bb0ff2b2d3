/*
 * Cloud recovery site settings shared by the AWS and Azure variants, which add only their object
 * type. It names the subscription and marks Required the region, resource group, VM size, network
 * addresses and admin credentials, with the password also Encrypted and Confidential.
 * standbyForestRecoveryJob holds one of these objects.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class recoverySiteSettings : jobSettings
{
    public recoverySiteSettings()
    {
        objectType = "cyverex.graph.recoverySiteSettings";
    }

    /// <summary>
    /// Carries no Required marker, and it embeds a cloudSubscription where
    /// azureDeploymentActionConfig holds only a soft link.
    /// </summary>
    public cloudSubscription subscription
    {
        get => GetMember<cloudSubscription>();
        set => SetMember(value);
    }
    [Required]
    public string region
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    [Required]
    public string resourceGroup
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    [Required]
    public string vmSize
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    [Required]
    public string vnetAddresses
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    [Required]
    public string adminUserName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    [Required]
    [Encrypted]
    [Confidential]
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
}
