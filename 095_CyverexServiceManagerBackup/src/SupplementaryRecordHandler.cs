/*
 * Drops the history record of a user whose only change is its strong-authentication status being
 * set to "disabled" with no previous value. Every other record passes through unchanged, and
 * nothing is done after creation.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public class SupplementaryRecordHandler : IRecordHandler
    {
        private readonly ILog logger;

        public SupplementaryRecordHandler(ILog logger)
        {
            this.logger = logger;
        }

        public Task<historyRecord?> PreCreateAsync(EntitySetState setState, historyRecord record, IEnumerable<GraphChange> changes, GraphObject entity)
        {
            // Both the single-change condition and the user type are required. A record with the
            // same status change plus any other change is kept.
            if(changes is not null && changes.Count() == 1 && entity.IsObjectType("microsoft.graph.user"))
            {
                var changeRecord = changes.FirstOrDefault(a => a.Property.Is("va_strongAuthenticationStatus"));
                // A null old value marks a first-time value rather than a switch from another
                // status.
                if(changeRecord is not null && changeRecord.OldValues is null && changeRecord.NewValues?.ToString().Is("disabled") == true)
                {
                    return Task.FromResult<historyRecord?>(null);
                }
            }

            return Task.FromResult<historyRecord?>(record);
        }

        /// <summary>
        /// No work is needed after the record is created.
        /// </summary>
        public Task PostCreateAsync(EntitySetState setState, historyRecord record, IEnumerable<GraphChange> changes, GraphObject entity)
        {
            return Task.CompletedTask;
        }
    }
}
