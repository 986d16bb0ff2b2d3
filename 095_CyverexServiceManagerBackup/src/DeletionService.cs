/*
 * Deletes a backed-up object: its stored state is read from the last-state reader and handed to
 * the first deletion handler that claims it. If no handler claims the object, nothing is deleted
 * and no error is raised.
 */
using log4net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
	public class DeletionService : IDeletionService
	{
		private readonly ILog logger;
		private readonly ILastStateReader lastStateReader;
		private readonly IFactory<IDeletionHandler> handlers;

		public DeletionService(
			ILog logger,
			ILastStateReader lastStateReader,
			IFactory<IDeletionHandler> handlers)
		{
			this.logger = logger;
			this.handlers = handlers;
			this.lastStateReader = lastStateReader;
		}

		public async Task DeleteAsync(string objectType, string laststateId, bool syncIfNeeded, RestoreContext restoreContext)
		{
			var storedObject = await lastStateReader.ReadAsync(objectType, laststateId);
			logger.Info($"Deleting object '{storedObject}'");

			// Handlers are asked in factory order, and a later handler is consulted only when
			// every earlier one has declined.
			foreach (IDeletionHandler handler in handlers.GetInstances())
			{
				if (await handler.IsResponsibleAsync(storedObject, restoreContext) == false)
				{
					continue;
				}

				await handler.DeleteObjectAsync(storedObject, restoreContext);
				break;
			}
		}
	}
}
