/*
 * Backup settings for one domain controller, extending the shared DC job settings with a retention
 * flag and the managed host the backup is taken from.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class backupDCSettings : dCJobSettings
{
    public backupDCSettings()
    {
        objectType = "cyverex.graph.backupDCSettings";
    }

    public booleanValue performBackupRetention
    {
        get => GetMember<booleanValue>();
        set => SetMember(value);
    }

    public managedHost sourceHost
    {
        get => GetMember<managedHost>();
        set => SetMember(value);
    }
}
