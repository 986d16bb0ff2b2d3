/*
 * Correlates history records with checkpoints, either in bulk for a checkpoint set or for one
 * record and its entity.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface ICorrelationService
{
    Task CorrelateRecordsAsync(IEnumerable<checkpoint> checkPoints);
    Task CorrelateRecordsAsync(checkpoint checkPoint, historyRecord record, GraphObject entity);
}
