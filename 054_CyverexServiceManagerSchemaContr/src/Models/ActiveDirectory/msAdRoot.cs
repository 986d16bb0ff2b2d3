/*
 * A singleton root, marked so it cannot be created or deleted, that lists domains, forests and
 * controllers in plain auto-properties.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

[Attributes.DisableCreation(Value = true)]
[Attributes.DisableDeletion(Value = true)]
public class msAdRoot : singletonEntity
{
    public msAdPartition[] domains { get; set; }
    public msAdForest[] forests { get; set; }

    public domainController[] controllers { get; set; }
}
