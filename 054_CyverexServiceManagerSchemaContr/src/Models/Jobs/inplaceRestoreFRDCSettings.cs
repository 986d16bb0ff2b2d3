/*
 * In-place forest recovery settings for one controller. The constructor fixes recoveryMethod to
 * restoreFromBackup, and authoritativeRestore adds the parameters for an authoritative restore.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class inplaceRestoreFRDCSettings : restoreFromBackupFRDCSettings
{
    public inplaceRestoreFRDCSettings()
    {
        objectType = "cyverex.graph.inplaceRestoreFRDCSettings";
        this.recoveryMethod = controllerRecoveryMethod.restoreFromBackup;
    }

    public authoritativeRestoreParameters authoritativeRestore
    {
        get => GetMember<authoritativeRestoreParameters>();
        set => SetMember(value);
    }
}
