/*
 * Forest recovery job that keeps standby recovery sites. It adds an integer backup validity and
 * maximum site count, the action to take on a failed site, the settings used for new sites, and
 * the System-marked list of sites already deployed. The inherited recoverySite holds one site,
 * while deployedSites holds many.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

[DisplayName("Standby Forest Recovery Job")]
public class standbyForestRecoveryJob : forestRecoveryJob
{
    public standbyForestRecoveryJob()
    {
        objectType = "cyverex.graph.standbyForestRecoveryJob";
    }

    public int backupValidity
    {
        get => GetMember<int>();
        set => SetMember(value);
    }
    public int maxSiteCount
    {
        get => GetMember<int>();
        set => SetMember(value);
    }

    public failedSiteAction failedSiteAction
    {
        get => GetMember<failedSiteAction>();
        set => SetMember(value);
    }

    public recoverySiteSettings recoverySiteSettings
    {
        get => GetMember<recoverySiteSettings>();
        set => SetMember(value);
    }



    [System]
    public cloudRecoverySite[] deployedSites
    {
        get => GetMember<cloudRecoverySite[]>();
        set => SetMember(value);
    }
}
