/*
 * Before a history record is created, copies the user principal name into the record's
 * "parameters" entry. It prefers the new value from the current set of changes and falls back to
 * the entity's stored value when no such change supplies one.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;

namespace Cyverex.ServiceManager.Backup
{
    public class UpnRecordHandler : IRecordHandler
    {
        private readonly ILog logger;

        public UpnRecordHandler(ILog logger)
        {
            this.logger = logger;
        }

        public Task<historyRecord> PreCreateAsync(EntitySetState setState,
                                                 historyRecord record,
                                                 IEnumerable<GraphChange> changes,
                                                 GraphObject entity)
        {
            // The property name is matched ignoring case. If that change's NewValues is not a
            // string, the as cast gives null and the entity's own value is used instead.
            var upn = changes.FirstOrDefault(a => a.Property.Equals("userPrincipalName",
                                                                    System.StringComparison.OrdinalIgnoreCase))
                             ?.NewValues as string
                      ?? entity.Get<string>("userPrincipalName");

            // A null or empty name leaves the record untouched. The same record instance is
            // returned in every case.
            if (!string.IsNullOrEmpty(upn))
            {
                record.SetKeyValue("parameters", "userPrincipalName", upn);
            }

            return Task.FromResult(record);
        }
    }
}
