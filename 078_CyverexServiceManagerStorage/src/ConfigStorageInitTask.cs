/*
 * Makes sure a storage settings record exists in the request graph during initialization and
 * brings an older record up to the current version. InitializeAsync runs CreateSettingsAsync. That
 * method reads the record through GetSettingAsync and creates a full record at the current version
 * when none is found. Otherwise it sends a partial update holding only the fields added by each
 * version the stored record is older than. Values come from the connection service's app settings
 * and its connection-string builder.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;
using Microsoft.Data.SqlClient;
using System.Data;

namespace Cyverex.ServiceManager.Storage
{
	public class ConfigStorageInitTask : IInitializationTask
	{
		private readonly ILog logger;
		private readonly IRequestService requestService;
		private readonly IDatabaseConnectionService connectionFactory;

		public ConfigStorageInitTask(IDatabaseConnectionService connectionFactory, IRequestService requestService, ILog logger)
		{
			this.logger = logger;
			this.connectionFactory = connectionFactory;
			this.requestService = requestService;
		}

		public Task InitializeAsync()
		{
			return CreateSettingsAsync();
		}

		/// <summary>
		/// Returns null when TryGetAsync yields no object; otherwise converts the graph object to
		/// storageSettings. The read uses the Internal flow, while the create and update below use
		/// System.
		/// </summary>
		private async Task<storageSettings?> GetSettingAsync()
		{
			GraphObject? item =
	 await requestService.TryGetAsync(GraphPath.StorageSettings, null, null, ExecutionFlow.Internal);

			storageSettings? result = item?.ToDerivedType<storageSettings>(null);

			return result;
		}

		private async Task CreateSettingsAsync()
		{
			try
			{
				var appSettings = connectionFactory.GetSettings();
				var connectionString = connectionFactory.CreateBuilder();

				// Stays null when no retry errors are configured, because of the null-conditional
				// Select.
				var convertedErrors = appSettings
					.RetryErrors
					?.Select(a => new storageRetriableError
					{
						errorCode = a.ErrorCode,
						maxRetries = a.MaxRetries,
						retryDelay = a.RetryDelay
					})
					.ToArray();

				// Current settings version, which every upgrade step below compares against. A
				// newly created record already carries it, so the equality check returns right
				// after creation.
				int lastVersion = 4;
				var settings = await GetSettingAsync();

				if (settings == null)
				{
					settings = new storageSettings
					{
						id = "094781F7-355B-4B95-8452-716CB95380B0",
						name = Messages.Storage_SettingName,
						description = Messages.Config_StorageSettingsDescription,
						commandTimeout = appSettings.CommandTimeout,
						maintenanceLockTimeout = appSettings.MaintenanceLockTimeout,
						maintenanceCommandTimeout = appSettings.MaintenanceCommandTimeout,
						connectionTimeout = connectionString.ConnectTimeout,
						retriableErrors = convertedErrors,
						usedSpaceAlertThreshold = 80,
						dataCollectionUsedSpaceThreshold = 95,
						version = lastVersion
					};

					await requestService.CreateAsync(GraphPath.StorageSettings, settings, ExecutionFlow.System);
				}

				// update settings if they are older
				if (settings.version == lastVersion)
				{
					return;
				}

				// Starts from an object holding only the new version. The steps below add fields
				// cumulatively: a stored version 2 gets retriableErrors and name, while version 0
				// gets every field.
				var fieldsToSave = new storageSettings
				{
					version = lastVersion
				};

				if (settings.version < 1)
				{
					fieldsToSave.commandTimeout = appSettings.CommandTimeout;
					fieldsToSave.maintenanceLockTimeout = appSettings.MaintenanceLockTimeout;
					fieldsToSave.maintenanceCommandTimeout = appSettings.MaintenanceCommandTimeout;
					fieldsToSave.connectionTimeout = connectionString.ConnectTimeout;
					fieldsToSave.retriableErrors = convertedErrors;
				}

				if (settings.version < 2)
				{
					fieldsToSave.usedSpaceAlertThreshold = 80;
					fieldsToSave.dataCollectionUsedSpaceThreshold = 95;
				}

				if (settings.version < 3)
				{
					fieldsToSave.retriableErrors = convertedErrors;
				}

				if (settings.version < 4)
				{
					fieldsToSave.name = Messages.Storage_SettingName;
				}

				logger.Warn($"Updating storage settings. {settings.version} > {lastVersion}");

				await requestService.UpdateAsync(GraphPath.StorageSettings, fieldsToSave, true, ExecutionFlow.System);
			}
			catch (Exception ex)
			{
				// Exceptions from any step are logged here rather than rethrown, so a failure does
				// not fault the task InitializeAsync returns.
				this.logger.Warn("Failed to create storage settings:", ex);
			}
		}
	}
}
