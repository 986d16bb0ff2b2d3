/*
 * Marks Azure domain history records as not restorable when the only change is the domain becoming
 * default. Other object types, and isDefault changes to any value other than true, pass through
 * untouched. The post-create step does nothing.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
  public class AzureDomainRecordHandler : IRecordHandler
  {
    private readonly ILog logger;

    public AzureDomainRecordHandler(ILog logger)
    {
      this.logger = logger;
    }

    public Task<historyRecord> PreCreateAsync(EntitySetState setState, historyRecord record, IEnumerable<GraphChange> changes, GraphObject entity)
    {
      if (!entity.IsObjectType("microsoft.graph.domain"))
      {
        return Task.FromResult(record);
      }

      var defUpdate = changes
        .FirstOrDefault(a => PropName.IsNameEqual(a.Property, "isDefault"));

      // NewValues must be a boxed boolean true, so null, false or any non-boolean value skips the
      // category change.
      if (!(defUpdate?.NewValues is true))
      {
        return Task.FromResult(record);
      }

      // A null property list, or one holding only isDefault, counts as a pure default switch.
      // Example: [isDefault] disables restore, while [isDefault, supportedServices] leaves it
      // enabled.
      if (record.modifiedProperties?.Where(a => !a.Is("isDefault")).Any() != true)
      {
        record.SetCategory("restore", "Disabled");
      }

      return Task.FromResult(record);
    }

    public Task PostCreateAsync(EntitySetState setState, historyRecord record, IEnumerable<GraphChange> changes, GraphObject entity)
    {
      return Task.CompletedTask;
    }
  }
}
