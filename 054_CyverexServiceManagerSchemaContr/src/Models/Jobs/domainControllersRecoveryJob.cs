/*
 * Recovery job for individual domain controllers that extends activeDirectoryRecoveryJob with an
 * array of singleDCRestoreSettings, one entry per controller. Subclasses such as
 * inplaceRestoreSingleDCSettings can sit in that array.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

[DisplayName("Domain Controllers Recovery Job")]
public class domainControllersRecoveryJob : activeDirectoryRecoveryJob
{
    public domainControllersRecoveryJob()
    {
        objectType = "cyverex.graph.domainControllersRecoveryJob";
    }


    public singleDCRestoreSettings[] controllers
    {
        get => GetMember<singleDCRestoreSettings[]>();
        set => SetMember(value);
    }
}
