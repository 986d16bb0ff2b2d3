/*
 * A forest entity marked so it cannot be created or deleted. Its partitions are a plain
 * auto-property, while displayName goes through the stored members.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

[Attributes.DisableCreation(Value = true)]
[Attributes.DisableDeletion(Value = true)]
public class msAdForest : entity
{
    public msAdPartition[] partitions { get; set; }

    [System]
    public string displayName
    {
        get { return GetMember<string>("displayName"); }
        set { SetMember(value, "displayName"); }
    }
}
