/*
 * Suppresses history records whose entity type has delete or create history switched off in the
 * annotation lookup, returning null and logging an info line in those cases. Deleted records check
 * the delete setting, while created and copied records share the create setting. Every other
 * change type passes through untouched.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
  public class AnnotationRecordHandler : IRecordHandler
  {
    private readonly ILog logger;
    private readonly IAnnotationLookup annotationLookup;

    public AnnotationRecordHandler(IAnnotationLookup annotationLookup, ILog logger)
    {
      this.logger = logger;
      this.annotationLookup = annotationLookup;
    }

    public Task<historyRecord> PreCreateAsync(EntitySetState setState, historyRecord record, IEnumerable<GraphChange> changes, GraphObject entity)
    {
      // The object type is resolved once here and used for both lookups.
      var entityType = entity.GetObjectType();

      if (record.changeType == objectChangeType.deleted && annotationLookup.IsDeleteHistoryDisabled(entityType))
      {
        logger.Info($"History {record.changeType} disabled: {entity}");

        return Task.FromResult((historyRecord)null);
      }

      // Copied counts as a creation, so disabling create history also hides copies.
      if (record.changeType == objectChangeType.copied || record.changeType == objectChangeType.created)
      {
        if (annotationLookup.IsCreateHistoryDisabled(entityType))
        {
          logger.Info($"History {record.changeType} disabled: {entity}");

          return Task.FromResult((historyRecord)null);
        }
      }
      return Task.FromResult(record);
    }
  }
}
