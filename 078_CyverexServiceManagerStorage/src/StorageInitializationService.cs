/*
 * Runs storage startup in a fixed order: configure the database, initialize it, register the table
 * schemas, then commit the upgrades. Cancellation is checked after each phase. Each phase logs its
 * failure with its own message and rethrows it, which ends the start. Stopping does no work.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Storage
{
	public class StorageInitializationService : IStorageInitializationService
	{
		private readonly log4net.ILog logger;
		private readonly IDatabaseInitializer databaseInitializer;
		private readonly IEntitySchemaRegistry schemaRegistry;
		private readonly IFactory<ITableSchemaBuilder> tableSchemaBuilders;

		public StorageInitializationService(
			log4net.ILog logger,
			IDatabaseInitializer databaseInitializer,
			IEntitySchemaRegistry schemaRegistry,
			IFactory<ITableSchemaBuilder> tableSchemaBuilders)
		{
			this.logger = logger;
			this.schemaRegistry = schemaRegistry;
			this.tableSchemaBuilders = tableSchemaBuilders;
			this.databaseInitializer = databaseInitializer;
		}

		public async Task OnStartAsync(CancellationToken cancellationToken)
		{
			try
			{
				// ConfigureAsync has to finish before InitAsync, because InitAsync reads metadata
				// from the database that ConfigureAsync created or attached.
				await this.databaseInitializer.ConfigureAsync();
				cancellationToken.ThrowIfCancellationRequested();
				await this.databaseInitializer.InitAsync();
				cancellationToken.ThrowIfCancellationRequested();
			}
			catch (Exception ex)
			{
				this.logger.Warn("Failed to initialize a database.", ex);
				throw;
			}

			try
			{

				// Register all schema builders (sync and async)
				foreach (ITableSchemaBuilder builder in this.tableSchemaBuilders.GetInstances())
				{
					// Each builder registers its tables synchronously first and then
					// asynchronously, both into the same registry, before the next builder runs.
					builder.RegisterTables(this.schemaRegistry);
					await builder.RegisterTablesAsync(this.schemaRegistry);
				}

				cancellationToken.ThrowIfCancellationRequested();
			}
			catch (Exception ex)
			{
				this.logger.Warn("Failed to register tables.", ex);
				throw;
			}

			try
			{
				// Runs after table registration. CommitUpgradeAsync stores its own errors in
				// StartupFailure instead of throwing, so this catch block mainly handles
				// cancellation.
				await this.databaseInitializer.CommitUpgradeAsync();
				cancellationToken.ThrowIfCancellationRequested();
			}
			catch (Exception ex)
			{
				this.logger.Warn("Failed to upgrade contracts.", ex);
				throw;
			}
		}

		public Task OnStopAsync(CancellationToken cancellationToken)
		{
			return Task.CompletedTask;
		}
	}
}
