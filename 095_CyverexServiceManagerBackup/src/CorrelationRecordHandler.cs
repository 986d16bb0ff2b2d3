/*
 * Passes every history record through the correlation service together with the entity set's
 * checkpoint, then returns the same record instance. It never returns null, so it never suppresses
 * a record. Any changes to the record come from what the correlation service does with it.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
  public class CorrelationRecordHandler : IRecordHandler
  {
    private readonly ILog logger;
    private readonly ICorrelationService correlationService;

    public CorrelationRecordHandler(ICorrelationService correlationService, ILog logger)
    {
      this.logger = logger;
      this.correlationService = correlationService;
    }

    public async Task<historyRecord> PreCreateAsync(EntitySetState setState, historyRecord record, IEnumerable<GraphChange> changes, GraphObject entity)
    {
      await correlationService.CorrelateRecordsAsync(setState.CheckPoint, record, entity)
          .ConfigureAwait(false);

      return record;
    }
  }
}
