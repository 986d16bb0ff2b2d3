/*
 * Runs before a last-state item is created and checks whether its entity is hard deleted. A
 * hard-deleted short entity or directory object is marked Intact, so the item is excluded instead
 * of created. Any other hard-deleted entity keeps its kind and is only logged as created.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public class HardDeletedHandler : ILastStateHandler
    {
        private readonly ILog logger;
        private readonly IEntityAdapter entityAdapter;

        public HardDeletedHandler(ILog logger, IEntityAdapter entityAdapter)
        {
            this.logger = logger;
            this.entityAdapter = entityAdapter;
        }

        public Task PreCreateAsync(LastStateWriteResult createdItem)
        {
            var isShortEntity = this.entityAdapter.IsShortEntity(createdItem.Entity);

            if (createdItem.Entity.IsHardDeleted())
            {
                // Example: a hard-deleted directory object is logged as excluded and its Kind
                // becomes Intact. A hard-deleted full, non-directory entity passes through with
                // its Kind unchanged.
                if (isShortEntity || createdItem.Entity.IsDirectoryObject())
                {
                    this.logger.Debug($"Excluding hard deleted item {createdItem.Entity}");
                    createdItem.Kind = LastStateUpdateKind.Intact;
                }
                else
                {
                    this.logger.Debug($"Creating hard deleted item {createdItem.Entity}");
                }
            }

            // The handler does no asynchronous work; it changes the item in place and returns a
            // completed task.
            return Task.CompletedTask;
        }
    }
}
