/*
 * Filters history records for Active Directory objects before they are created. It returns the
 * record unchanged, returns it trimmed, or returns null to suppress it. Non-directory objects pass
 * through, and objects whose unmanaged value is true get no record. Changes that touch only the
 * distinguished name or the last known parent are treated as a parent move and suppressed. A
 * parentGUID change keeps the record as it is.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
  public class AdRecordHandler : IRecordHandler
  {
    private readonly ILog logger;
    private readonly IDistinguishedNameParser nameParser;

    public AdRecordHandler(ILog logger, IDistinguishedNameParser nameParser)
    {
      this.logger = logger;
      this.nameParser = nameParser;
    }

    public Task<historyRecord> PreCreateAsync(EntitySetState setState, historyRecord record, IEnumerable<GraphChange> changes, GraphObject entity)
    {
      if (!entity.IsDirectoryObject())
      {
        return Task.FromResult(record);
      }

      if (entity.Get("unmanaged", false))
      {
        logger.Info($"History disabled for unmanaged AD entity: {entity}");

        return Task.FromResult((historyRecord)null);
      }

      var dnUpdate = changes.FirstOrDefault(a => a.Property.Equals(AdAttributeNames.distinguishedName, StringComparison.OrdinalIgnoreCase));

      if (changes.FirstOrDefault(a => a.Property.Equals(AdAttributeNames.parentGUID, StringComparison.OrdinalIgnoreCase)) != null)
      {
        // Parent move detected.
        return Task.FromResult(record);
      }

      var lastParentUpdate = changes.FirstOrDefault(a => a.Property.Equals(AdAttributeNames.lastKnownParent, StringComparison.OrdinalIgnoreCase));

      if (lastParentUpdate == null && dnUpdate == null)
      {
        return Task.FromResult(record);
      }

      // The check compares each change by reference against the first matching changes, so a
      // second change to the same property counts as another change. Example: changes
      // {distinguishedName, description} reach the trimming branch, while {distinguishedName}
      // alone falls through to the null return.
      if (changes.Any(c => c != lastParentUpdate && c != dnUpdate))
      {
        // If the name changed, the container properties stay. Otherwise they are removed from both
        // the modified-property list and the added/removed entries, so only the other changes
        // remain in the record.
        if (!changes.Any(a => a.Property.Equals(AdAttributeNames.name, StringComparison.OrdinalIgnoreCase)))
        {
          // Remove containers, allow changing name.
          record.modifiedProperties = record.modifiedProperties
            .Where(a => !a.Equals(AdAttributeNames.distinguishedName, StringComparison.OrdinalIgnoreCase)
            && !a.Equals(AdAttributeNames.lastKnownParent, StringComparison.OrdinalIgnoreCase))
            .ToArray();

          record.Remove(HistoryRecordProps.MakeAdded(AdAttributeNames.distinguishedName));
          record.Remove(HistoryRecordProps.MakeRemoved(AdAttributeNames.distinguishedName));
          record.Remove(HistoryRecordProps.MakeAdded(AdAttributeNames.lastKnownParent));
          record.Remove(HistoryRecordProps.MakeRemoved(AdAttributeNames.lastKnownParent));
        }

        return Task.FromResult(record);
      }

      // Probably parent move. Disable history.
      logger.Info($"History is disabled due to parent move. AD entity: {entity}");

      return Task.FromResult((historyRecord)null);
    }
  }
}
