/*
 * Common base for backup storage settings, holding one System-marked location string that the
 * local and network storage subclasses extend.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;


public class backupStorageSettings : jobSettings
{
    public backupStorageSettings()
    {
        objectType = "cyverex.graph.backupStorageSettings";
    }


    [System]
    public string location
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
