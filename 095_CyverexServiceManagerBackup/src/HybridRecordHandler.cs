/*
 * For synced Office objects, replaces the object id of the history record with the matching
 * on-premises id when the hybrid service finds one, so the record carries that id. Records for
 * other objects keep their original id, as do records where no id comes back. The record is always
 * returned, never null.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
  public class HybridRecordHandler : IRecordHandler
  {
    private readonly ILog logger;
    private readonly IHybridService hybridService;

    public HybridRecordHandler(IHybridService hybridService, ILog logger)
    {
      this.logger = logger;
      this.hybridService = hybridService;
    }

    public async Task<historyRecord> PreCreateAsync(EntitySetState setState, historyRecord record, IEnumerable<GraphChange> changes, GraphObject entity)
    {
      if (entity.IsOfficeObject() && entity.IsSynced())
      {
        // Load On-prem Id from Azure.
        var onPremId = await hybridService.TryGetOnPremIdAsync(entity)
            .ConfigureAwait(false);

        // A null or empty result means no on-premises match, so objectId stays as received.
        if (!string.IsNullOrEmpty(onPremId))
        {
          logger.Info($"Found On-prem Id: {onPremId} Entity: {entity}");

          record.objectId = onPremId;
        }
      }
      return record;
    }
  }
}
