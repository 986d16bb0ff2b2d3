/*
 * Serialises last-state work per system and entity type by taking a named lock built from both.
 * The type name is first resolved through the history service to its full EDM type name, so names
 * that resolve to the same entity type share one lock. When no entity type is found, the given
 * string is used as is.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Common.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public class LastStateLocker : ILastStateLocker
    {
        private readonly ILog logger;
        private readonly IHistoryService historyService;
        private readonly Common.INamedLocker namedLocker;

        public LastStateLocker(ILog logger, Common.INamedLocker namedLocker, IHistoryService historyService)
        {
            this.logger = logger;
            this.historyService = historyService;
            this.namedLocker = namedLocker;
        }

        public async Task<System.IDisposable> LockAsync(string system, string type)
        {
            var entityInfo = await this.historyService.GetEntityInfoAsync(type);
            type = entityInfo.EntityType?.FullTypeName() ?? type;
            // Example: system "ad" with a type resolving to NS.User locks the name "ad_NS.User".
            return await this.namedLocker.LockAsync(system + "_" + type);
        }
    }
}
