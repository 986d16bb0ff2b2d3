/*
 * Creates modeling results for a partition and upgrades storage through a supplied database
 * modeler.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface IPartitionModeler
{
    Task<IEnumerable<ModelingResult>> CreateAsync(partition partition);
    Task UpgradeAsync(IDatabaseModeler modeler);
}
