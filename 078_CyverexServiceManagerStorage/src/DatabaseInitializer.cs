/*
 * Prepares the SQL Server database at service start. When a LocalDB instance is configured, it may
 * recreate or replace that instance, grants sysadmin rights, and starts it. It then checks the
 * connection and attaches, detaches, deletes or creates the database so that it matches the
 * configured file path. After that, storage modules build their schema in priority order and the
 * outcome is recorded with the init tracker. Contract and UI upgraders run afterwards.
 * ConfigureAsync must run before InitAsync, and InitAsync before CommitUpgradeAsync, because each
 * step depends on the database the previous one set up.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Microsoft.Data.SqlClient;
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage
{
	public class DatabaseInitializer : IDatabaseInitializer
	{
		private readonly ILinkService linkService;
		private readonly IFactory<IStorageInitializer> modules;
		private readonly IFactory<IContractUpgrader> contractUpgrades;
		private readonly IFactory<IUserInterfaceUpgrader> uiUpgrades;
		private readonly ILocalDbManager localDbManager;
		private readonly IDatabaseService databaseService;
		private readonly IDatabaseSecurityService databaseSecurityService;
		private readonly ICommandLine commandLine;
		private readonly IDatabaseMetadata metadata;
		private readonly IDatabaseSchema databaseSchema;
		private readonly IDatabaseModelerFactory modelerFactory;
		private readonly Cyverex.ServiceManager.Storage.Contracts.SQL.IDatabaseConnectionService connectionService;
		private readonly IApplicationStateControl applicationStateControl;
		private readonly IStorageInitTracker storageInitTracker;
		private readonly IPersistentSettings persistentSettings;
		private readonly log4net.ILog logger;

		/// <summary>
		/// Holds the last exception caught by ConfigureAsync, InitAsync or CommitUpgradeAsync, so a
		/// later failure replaces an earlier one.
		/// </summary>
		public Exception StartupFailure { get; private set; }

		public DatabaseInitializer(
			IFactory<IStorageInitializer> modules,
			IFactory<IContractUpgrader> contractUpgrades,
			IFactory<IUserInterfaceUpgrader> uiUpgrades,
			ILinkService linkService,
			IDatabaseService databaseService,
			IDatabaseSecurityService databaseSecurityService,
			Cyverex.ServiceManager.Storage.Contracts.SQL.IDatabaseConnectionService connectionService,
			IDatabaseModelerFactory modelerFactory,
			ILocalDbManager localDbManager,
			IDatabaseMetadata metadata,
			IDatabaseSchema databaseSchema,
			ICommandLine commandLine,
			IApplicationStateControl applicationStateControl,
			IStorageInitTracker storageInitTracker,
			IPersistentSettings persistentSettings,
			log4net.ILog logger)
		{
			this.linkService = linkService;
			this.modules = modules;
			this.contractUpgrades = contractUpgrades;
			this.uiUpgrades = uiUpgrades;
			this.logger = logger;
			this.localDbManager = localDbManager;
			this.commandLine = commandLine;
			this.databaseService = databaseService;
			this.databaseSecurityService = databaseSecurityService;
			this.metadata = metadata;
			this.connectionService = connectionService;
			this.databaseSchema = databaseSchema;
			this.modelerFactory = modelerFactory;
			this.applicationStateControl = applicationStateControl;
			this.storageInitTracker = storageInitTracker;
			this.persistentSettings = persistentSettings;
		}

		/// <summary>
		/// Sets up the LocalDB instance first, so the database checks that follow have a running
		/// server to connect to.
		/// </summary>
		public async Task ConfigureAsync()
		{
			try
			{
				await ConfigureLocalDbAsync();
				await InitializeDatabaseAsync();
			}
			catch (Exception ex)
			{
				this.StartupFailure = ex;
				throw;
			}
		}

		/// <summary>
		/// Reads the server metadata before the modules run, because InitModulesAsync uses its
		/// database and schema versions to name the job and pick the progress message.
		/// </summary>
		public async Task InitAsync()
		{
			try
			{
				await metadata.InitAsync();
				logger.Info($"SQL Server Info: {metadata.ServerInfo}");

				await InitModulesAsync();
				await linkService.RegisterDefinitionsAsync();

				await DumpDatabaseAsync();
			}
			catch (Exception ex)
			{
				this.StartupFailure = ex;
				throw;
			}
		}

		/// <summary>
		/// Runs the upgraders after the modules have built their schema, then persists the
		/// metadata. Failures are only stored in StartupFailure and not rethrown, so the caller's
		/// catch block never sees them.
		/// </summary>
		public async Task CommitUpgradeAsync()
		{
			try
			{
				var currentVersion = metadata.GetDatabaseVersion();
				var schemaVersion = metadata.SchemaVersion;

				// Contract upgraders run only when the stored version is lower than the schema
				// version. Each one gets both versions; with 5 stored and 7 in the schema, every
				// upgrader is called with (5, 7).
				if (currentVersion < schemaVersion)
				{
					logger.Info($"Contracts upgrade: {currentVersion} > {schemaVersion}");
					foreach (var contractUpgrade in contractUpgrades.GetInstances())
					{
						logger.Info("Executing " + contractUpgrade.GetType().Name);
						await contractUpgrade.UpgradeAsync(currentVersion, schemaVersion);
					}
				}

				var startupUIVersion = metadata.GetUIVersion();
				var uiVersion = 73;
				// UI upgraders run only when 73 is greater than the stored UI version, and each
				// receives the stored version and 73.
				if (uiVersion > startupUIVersion)
				{
					logger.Info($"UI upgrade: {startupUIVersion} > {uiVersion}");
					foreach (var uiUpgrade in uiUpgrades.GetInstances())
					{
						logger.Info("Executing " + uiUpgrade.GetType().Name);
						await uiUpgrade.UpgradeAsync(startupUIVersion, uiVersion);
					}
				}
				await metadata.UpdateAsync();
			}
			catch (Exception ex)
			{
				this.StartupFailure = ex;
			}
		}

		/// <summary>
		/// Creates one tracker job for the whole pass. The job is completed only after every module
		/// succeeds; on a failure the error is logged and rethrown, and the job is left incomplete.
		/// </summary>
		private async Task InitModulesAsync()
		{
			try
			{
				var initializationTime = DateTime.UtcNow;
				var progressMessage = metadata.GetDatabaseVersion() < metadata.SchemaVersion ? Messages.Service_UpgradeStorageSteps : Messages.Service_InitStorageSteps;

				var currentVersion = metadata.GetDatabaseVersion();
				var schemaVersion = metadata.SchemaVersion;
				var jobName = "Initial configuration";
				if (schemaVersion > currentVersion)
				{
					jobName = $"Upgrade DB version {currentVersion} to {schemaVersion}";
				}
				var jobId = await this.storageInitTracker.CreateJobAsync(jobName);

				// Sort modules by dependency order (priority)
				var moduleInstances = modules.GetInstances().ToArray();
				// Modules run in ascending Priority order. OrderBy is stable, so modules with
				// equal priority keep the order the factory returned them in.
				moduleInstances = moduleInstances.OrderBy(a => a.Priority).ToArray();
				for (var idxModule = 0; idxModule < moduleInstances.Length; idxModule++)
				{
					var moduleStorage = moduleInstances[idxModule];
					// The message is formatted with a 1-based step and the total, for example step
					// 2 of 5 for the module at index 1 when there are five modules.
					await applicationStateControl.SetStateMessageAsync(
						progressMessage.SafeFormat(idxModule + 1, moduleInstances.Length),
						Array.Empty<object>());

					// Each module gets its own modeler, keyed by the module's name, and that
					// modeler's saved results are stored under the shared job id.
					var modeler = modelerFactory.Create(moduleStorage.Name, null);
					await moduleStorage.InitAsync(modeler);
					var results = await modeler.SaveAsync();
					await this.storageInitTracker.SaveJobResultsAsync(jobId, results);
				}
				await this.storageInitTracker.CompleteJobAsync(jobId);
			}
			catch (Exception ex)
			{
				logger.Error("DB module init failed", ex);
				throw;
			}
		}

		/// <summary>
		/// Does nothing when LocalDB is not configured. Deletion failures are only logged, so the
		/// create, grant and start steps still run afterwards.
		/// </summary>
		private async Task ConfigureLocalDbAsync()
		{
			if (!this.localDbManager.Configured)
			{
				return;
			}

			try
			{
				if (this.localDbManager.InstanceExists)
				{
					if (this.commandLine.IsSpecified("--RecreateInstance"))
					{
						logger.Error("Handling --RecreateInstance option");
						// Deletes the database before removing the instance, so no database
						// remains from the old instance when the instance is recreated.
						await DeleteDatabaseAsync();
						DeleteLocalDbInstance();
					}
					else
					{
						// Upgrade the LocalDB instance, if required.
						if (localDbManager.IsUpgradeAvailable())
						{
							logger.Error("Performing LocalDB instance upgrade");
							DeleteLocalDbInstance();
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Warn($"Unable to delete the localdb instance. {ex}");
			}

			// Checked again because the deletion above may have removed the instance; if it did, a
			// fresh instance is created.
			if (!this.localDbManager.InstanceExists)
			{
				await this.localDbManager.CreateInstanceAsync();
			}

			await GrantPermissionsAsync();

			this.localDbManager.StartInstance();
		}

		/// <summary>
		/// Stops the instance only if it is running. A failed stop is logged, and the delete is
		/// still attempted. Every error is logged and swallowed.
		/// </summary>
		private void DeleteLocalDbInstance()
		{
			try
			{
				var instance = this.localDbManager.Instance;
				logger.Warn("Attempting to delete LocalDB instance " + instance);
				try
				{
					if (this.localDbManager.InstanceRunning)
					{
						this.localDbManager.StopInstance();
					}
				}
				catch (Exception ex)
				{
					logger.Info($"Unable to stop the localdb instance. {ex}");
				}

				this.localDbManager.DeleteInstance(true);
			}
			catch (Exception ex)
			{
				logger.Warn($"Unable to delete the localdb instance. {ex}");
			}
		}

		public async Task GrantPermissionsAsync()
		{
			var wellKnownSidTypes = new[]
			{
				WellKnownSidType.BuiltinAdministratorsSid,
				WellKnownSidType.LocalSystemSid
			};
			foreach (var wellKnownSidType in wellKnownSidTypes)
			{
				// Builds the SID for the built-in Administrators group and for LocalSystem, using
				// the current user's account domain SID. Each SID is translated to an account name
				// before the grant, and a failure for one account does not stop the grant for the
				// other.
				var sid = new SecurityIdentifier(wellKnownSidType, WindowsIdentity.GetCurrent().User.AccountDomainSid);
				try
				{
					var ntAccount = sid.Translate(typeof(NTAccount));
					await databaseSecurityService.GrantSysAdminAsync(ntAccount.Value);
				}
				catch (Exception ex)
				{
					logger.Warn($"Unable to grant sysadmin permissions to {sid}", ex);
				}
			}
		}

		private async Task InitializeDatabaseAsync()
		{
			// Connection failures are logged and do not stop this step. If LocalDB rejects the
			// server certificate, encryption is turned off in the stored connection string, and
			// the builder created next uses that string.
			await this.CheckConnectionAsync();

			var connectBuilder = this.connectionService.CreateBuilder(null);
			try
			{
				var databaseExists = await this.databaseService.IsPresentAsync(connectBuilder.InitialCatalog);
				var currentPath = await this.databaseService.GetPathAsync(connectBuilder.InitialCatalog);
				var configuredPath = connectBuilder.AttachDBFilename;
				logger.Warn($"DB name: {connectBuilder.InitialCatalog} Exists: {databaseExists} Current DB path: {currentPath} Configured path: {configuredPath}");

				if (databaseExists)
				{
					// Detach is checked first. It wins when both paths are set and differ, so the
					// delete check afterwards only sees equal paths, an empty path, or the
					// --RecreateDatabase flag. For example, a current path of a.mdf with a
					// configured path of b.mdf detaches, then attaches or creates b.mdf.
					if (this.CheckDetachConditions(currentPath, configuredPath))
					{
						await this.DetachDatabaseAsync();
						// Set to false even if the detach or delete failed, because those methods
						// only log their errors; the create or attach step below always follows.
						databaseExists = false;
					}
					else if (this.CheckDeleteConditions(currentPath, configuredPath))
					{
						await this.DeleteDatabaseAsync();
						databaseExists = false;
					}
				}

				if (!databaseExists)
				{
					await this.CreateDatabaseAsync(connectBuilder.InitialCatalog, configuredPath);
				}
				else
				{
					// Ensure the database has the proper isolation level
					await this.databaseService.SetIsolationAsync(connectBuilder.InitialCatalog);
				}

			}
			catch (Exception ex)
			{
				logger.Error("Failed to initialize the database " + connectBuilder.InitialCatalog, ex);
				throw;
			}
		}

		/// <summary>
		/// Uses a 10-second timeout. Errors other than the LocalDB certificate case are logged and
		/// swallowed.
		/// </summary>
		private async Task CheckConnectionAsync()
		{
			try
			{
				var timeOutSec = 10;
				await this.databaseService.CheckConnectionAsync(timeOutSec, true);
			}
			catch(UntrustedCertificateException ex) when (this.connectionService.IsLocalDB(null))
			{
				logger.Error("Connection check failed. Disabling encryption.", ex);
				// Disable encryption
				var builder = this.connectionService.CreateBuilder(null);
				builder.Encrypt = false;
				this.connectionService.UpdateConnectionString(builder.ToString());
			}
			catch(Exception ex)
			{
				logger.Error("Connection check failed", ex);
			}
		}

		private async Task DumpDatabaseAsync()
		{
			try
			{
				// Skips the size and table queries entirely unless info logging is on. Failures
				// here are only logged, so they never stop InitAsync.
				if (logger.IsInfoEnabled)
				{
					var size = await this.metadata.GetDatabaseSizeAsync(null);
					logger.Info("DB size: " + size.RowsAllocated.FormatSize()); 
					logger.Info("Tables:");
					var tables = await this.databaseSchema.GetTablesAsync();
					foreach (var tableName in tables)
					{
						logger.Info($"    {tableName}");
					}
				}
			}
			catch (Exception ex)
			{
				var connectBuilder = this.connectionService.CreateBuilder(null);
				logger.Error("Failed to dump the database " + connectBuilder.InitialCatalog, ex);
			}
		}

		private async Task CreateDatabaseAsync(string databaseName, string path)
		{
			// An existing database file is attached only on LocalDB. In every other case,
			// including a missing file, a new database is created at the path.
			if (!string.IsNullOrEmpty(path) &&
				this.connectionService.IsLocalDB(null) &&
				File.Exists(path))
			{
				logger.Warn("Attaching the database " + databaseName + " Path: " + path);
				await this.databaseService.AttachAsync(databaseName, path);
			}
			else
			{
				logger.Warn("Creating the database " + databaseName + " Path: " + path);
				await this.databaseService.CreateAsync(databaseName, path);

				// Poll to make sure the database has been created.
				int attempt = 0;
				// Tries up to ten times, one second apart, to list the tables of the new database.
				// If all ten attempts fail, the loop ends without throwing.
				while (attempt < 10)
				{
					try
					{
						await databaseSchema.GetTablesAsync();
						break;
					}
					catch (Exception ex)
					{
						logger.Warn($"Failed to access the created DB {databaseName}: {ex.Message}. Retrying.");
						await Task.Delay(1000);
					}
					attempt++;
				}
			}
		}

		private async Task DetachDatabaseAsync()
		{
			try
			{
				var connectBuilder = this.connectionService.CreateBuilder(null);
				await this.databaseService.DetachAsync(connectBuilder.InitialCatalog);
			}
			catch (Exception ex)
			{
				logger.Error("Failed to detach the database path", ex);
			}
		}

		private async Task DeleteDatabaseAsync()
		{
			var connectBuilder = this.connectionService.CreateBuilder(null);
			try
			{
				await this.databaseService.DeleteAsync(connectBuilder.InitialCatalog);
			}
			catch (Exception ex)
			{
				logger.Error("Failed to delete the database " + connectBuilder.InitialCatalog, ex);
			}
		}

		/// <summary>
		/// With equal paths, the result is true only if the LocalDB file is missing. With an empty
		/// configured path it is false, unless --RecreateDatabase is set. With an empty current
		/// path it is true.
		/// </summary>
		private bool CheckDeleteConditions(string currentPath, string configuredPath)
		{
			// Recreate the db if specified in the command line
			if (this.commandLine.IsSpecified("--RecreateDatabase"))
			{
				logger.Warn("--RecreateDatabase is specfied.");
				return true;
			}

			// If configured path is empty, don't delete the db.
			if (string.IsNullOrEmpty(configuredPath))
			{
				return false;
			}

			// Validate the db file if LocalDB
			var filesMissing = this.connectionService.IsLocalDB(null) && !File.Exists(configuredPath);
			if (filesMissing)
			{
				logger.Warn($"Configured database file {configuredPath} is missing.");
			}

			// No path and configured db is new
			if (string.IsNullOrEmpty(currentPath))
			{
				logger.Warn("No database file is specified for the current database.");
				return true;
			}

			// Configuration changed
			return !StringComparer.OrdinalIgnoreCase.Equals(currentPath, configuredPath) || filesMissing;
		}

		/// <summary>
		/// Case-insensitive, so C:\DB.mdf and c:\db.mdf count as the same path and do not trigger a
		/// detach.
		/// </summary>
		private bool CheckDetachConditions(string currentPath, string configuredPath)
		{
			return
				!string.IsNullOrEmpty(currentPath) &&
				!string.IsNullOrEmpty(configuredPath) &&
				!StringComparer.OrdinalIgnoreCase.Equals(currentPath, configuredPath);
		}
	}
}
