/*
 * Recreates a stored object in the live system and returns what was created. First a target
 * location is resolved. Every restore handler then gets a pre-create pass over an update built
 * from a clone of the stored object, and creation handlers are tried until one produces a result.
 * When the object type has a restore timeout, the method waits for the new object to appear before
 * reporting it as created on the restore context.
 */
using log4net;
using System;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Resources;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;

namespace Cyverex.ServiceManager.Backup
{
	public class EntityCreator : IEntityCreator
	{
		private readonly ILog logger;
		private readonly ISchema schema;
		private readonly IQueryFactory queryFactory;
		private readonly IAnnotationLookup annotationLookup;
		private readonly IAwaiter awaiter;
		private readonly IFactory<IRestoreHandler> propHandlers;
		private readonly IFactory<ICreationHandler> createHandlers;

		public EntityCreator(
			IQueryFactory queryFactory,
			IAnnotationLookup annotationLookup,
			IFactory<IRestoreHandler> propHandlers,
			IFactory<ICreationHandler> createHandlers,
			IAwaiter awaiter,
			ISchema schema,
			ILog logger)
		{
			this.schema = schema;
			this.logger = logger;
			this.queryFactory = queryFactory;
			this.propHandlers = propHandlers;
			this.createHandlers = createHandlers;
			this.annotationLookup = annotationLookup;
			this.awaiter = awaiter;
		}

		public async Task<ProtectedObject> CreateAsync(GraphObject storedObject, RestoreContext restoreCtx, string? targetPath = null)
		{
			if (string.IsNullOrEmpty(targetPath))
			{
				// Without an explicit target, the object is recreated under the parent of the path
				// it originally had.
				targetPath = this.queryFactory.CreatePath(storedObject.GetOriginalPath()).GetParentPath().ToString(true);
			}

			this.logger.Info($"Recreating object {storedObject} Target path: {targetPath}.");

			restoreCtx.ActionContext.ThrowIfCancellationRequested();

			await restoreCtx.ActionContext.Messages.ReportAsync(
				Messages.Jobs_Creating,
				storedObject.GetObjectName(),
				storedObject.GetObjectType());

			var target = new CreationTarget(this.schema, targetPath, storedObject, null);

			var update = new EntityUpdate(storedObject.Clone());

			// The pre-create hooks run outside the try block, so their exceptions propagate
			// without the warning logged below.
			foreach (IRestoreHandler? handler in this.propHandlers.GetInstances())
			{
				await handler.OnPreCreateAsync(target, update, restoreCtx);
			}

			try
			{

				ProtectedObject? creationResult = null;
				// The first non-null result wins. When every handler returns null,
				// NotFoundException is thrown, and the catch below logs it and rethrows it.
				foreach (ICreationHandler handler in this.createHandlers.GetInstances())
				{
					creationResult = await handler.CreateAsync(target, update, restoreCtx);
					if (creationResult != null)
					{
						break;
					}
				}

				if (creationResult == null)
				{
					throw new NotFoundException();
				}

				// The timeout is in seconds, so a value of 30 waits up to 30 seconds. If the wait
				// returns null, only an error is logged, and the creation is still reported and
				// returned.
				var restoreTimeout = this.annotationLookup.GetRestoreTimeout(storedObject.GetObjectType());
				if (restoreTimeout != null)
				{
					var isAvailable = await this.awaiter.EnsureAvailableAsync(creationResult.Live.GetOriginalPath(), TimeSpan.FromSeconds(restoreTimeout.Value), null, restoreCtx.ActionContext.CancellationToken);
					if (isAvailable == null)
					{
						this.logger.Error($"Unable to retrieve created object: {creationResult.Live}");
					}
				}

				await restoreCtx.ReportCreatedAsync(new RestoreReportItem(creationResult.Live));

				return creationResult;
			}
			catch (Exception e)
			{
				// Any exception from the creation steps is logged as a warning and rethrown with
				// its original stack.
				this.logger.Warn($"Failed to create the object {storedObject}: {e.Message}");
				throw;
			}
		}
	}
}
