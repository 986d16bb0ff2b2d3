/*
 * Prepares backup storage for a forest recovery job and asks the agent to open it. ExecuteAsync
 * loads the configured storages, or one default storage, and refreshes local storage details
 * through the agent. It builds a timestamped .vhdx file name, checks the replication requirements
 * and acquires one backup location per storage from the service. It then sends one
 * accessStoragesCommand and turns the agent's per-location results into success, warning or
 * failure, with the collected errors and the locations that were actually reached. When
 * replication is by service, cloud storages are checked by the service itself and appended to the
 * result without going through the agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cloud;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using EnsureThat;
using log4net;
using MoreLinq;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Management.Contracts;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
	public sealed class AccessStoragesAction : AgentAction
	{
		private readonly IDnsClientService dnsService;
		private readonly ILocalStorageService localStorageService;
		private readonly ICloudDeploymentService _cloudDeploymentService;

		public AccessStoragesAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService, IDnsClientService dnsService,
			 ILocalStorageService localStorageService, ICloudDeploymentService cloudDeploymentService)
			: base(logger, agentTaskService, requestService)
		{
			this.dnsService = dnsService;
			this.localStorageService = localStorageService;
			_cloudDeploymentService = cloudDeploymentService;
		}

		/// <summary>
		/// The steps run in a fixed order. Storages are loaded, local ones are refreshed (which may
		/// rewrite their in-memory location), requirements are checked, locations are acquired and
		/// only then is the agent command sent. Any NotFoundException thrown along the way aborts
		/// the action before the agent is contacted.
		/// </summary>
		public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
		{
			var actionConfig = context.GetConfig<accessStoragesActionConfig>();
			EnsureArg.IsNotNull(actionConfig);

			Logger.Info($"Starting the connect storage action. Job: {context.JobContext.JobInstanceId} " +
				$"Action: {context.ActionId}");

			var storages = await GetStorages(actionConfig);

			await UpdateLocalStoragesInfo(storages, context);

			// Uses local time. For a host named dc1 the name becomes dc1-yyyy-MM-dd HH-mm-ss.vhdx,
			// with the digits filled in.
			var fileName = actionConfig.managedHost.objectName + "-" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".vhdx";

			// Replaces each character that is invalid in a file name with '_', so a host name
			// containing such characters still yields a usable name.
			System.IO.Path.GetInvalidFileNameChars().ForEach(c => fileName = fileName.Replace(c, '_'));

			CheckOnPremNetworkStorageRequirements(actionConfig, storages);

			// With byService, cloud storages are left out of the agent command and probed here
			// instead; the same flag later adds them to the result.
			var checkRdsOnline = (actionConfig.replicationOption == replicationOption.byService);

			var replicateLocalToCloud = actionConfig.replicationOption == replicationOption.byAgent ||
				actionConfig.replicationOption == replicationOption.byAgent;

			if (checkRdsOnline)
			{
				await CheckCloudStoragesAsync(storages, actionConfig.managedHost);
			}

			var locations = await GetBackupLocations(storages, actionConfig.managedHost, context, fileName, checkRdsOnline);

			CheckStoragesRequirements(locations);

			var command = new accessStoragesCommand
			{
				locations = locations.ToArray()
			};

			var commandResult = await ExecuteCommandAsync<accessStoragesActionResult>(context, command);

			if (commandResult.executionResult != executionResult.failure)
			{
				var accessResult = commandResult.commandResult as accessStoragesCommandResult;

				// Failure when the agent returned no accessStoragesCommandResult or an empty
				// location list.
				if (accessResult is not { locations: { Length: > 0 } })
				{
					commandResult.executionResult = executionResult.failure;
				}
				else
				{
					// Warning when fewer results came back than locations were sent, or any result
					// lacks resolved paths; the checks below can still raise this to failure.
					if (accessResult.locations.Length < locations.Count ||
						accessResult.locations.Any(a => a.resolvedPaths == null || !a.resolvedPaths.Any()))
					{
						commandResult.executionResult = executionResult.warning;
					}

					// Each result is matched back to its storage by id. A result that matches no
					// storage is not counted as network storage.
					var networkLocations = accessResult.locations.Where(r => IsNetworkStorage(storages.FirstOrDefault(a => a.GetId().IsIdEqual(r.storageId))));
					// Among network storages, all failed means failure and some failed means
					// warning. With two network locations and one failure, the result is a
					// warning.
					if (networkLocations.Any())
					{
						if (networkLocations.All(u => u.failure != null))
						{
							commandResult.executionResult = executionResult.failure;
						}
						else if (networkLocations.Any(a => a.failure != null))
						{
							commandResult.executionResult = executionResult.warning;
						}
					}

					if (accessResult.locations.Any())
					{
						// Failure when every location failed or none of them resolved a path,
						// whatever kind of storage they are.
						if ((accessResult.locations.All(a => a.failure != null)) ||
							(accessResult.locations.All(a => a.resolvedPaths == null || !a.resolvedPaths.Any())))
						{
							commandResult.executionResult = executionResult.failure;
						}
					}

					// Under byService an on-prem network storage is required (see
					// CheckOnPremNetworkStorageRequirements), so any failure on one fails the
					// action.
					if (checkRdsOnline && accessResult.locations.Any(a => a.failure != null && IsOnPremNetworkStorage(storages.FirstOrDefault(s => s.GetId().IsIdEqual(a.storageId)))))
					{
						commandResult.executionResult = executionResult.failure;
					}

					// A failed cloud storage fails the action when replication is by agent.
					if (replicateLocalToCloud && accessResult.locations.Any(a => a.failure != null && IsCloudStorage(storages.FirstOrDefault(s => s.GetId().IsIdEqual(a.storageId)))))
					{
						commandResult.executionResult = executionResult.failure;
					}

					// Errors are gathered for both warnings and failures; Distinct relies on the
					// equality of the failure objects.
					if (commandResult.executionResult != executionResult.success)
					{
						commandResult.errors = accessResult.locations
							.Where(a => a.failure != null)
							.Select(a => a.failure)
							.Distinct()
							.ToArray();
					}

					var accessedLocations = await GetAccessedLocations(accessResult.locations, locations, context);

					if (checkRdsOnline)
					{
						// The service acquires cloud locations concurrently. Each path is the
						// storage path plus the same file name, and they are added even though the
						// agent never touched them.
						var cloudStorages = await Task.WhenAll(storages.Where(IsCloudStorage).Select(s => GetLocationAsync(s, actionConfig.managedHost, fileName)));
						accessedLocations.AddRange(cloudStorages);
					}

					commandResult.locations = accessedLocations.ToArray();
				}
			}

			if (commandResult.executionResult == executionResult.failure)
			{
				// Supplies a generic error when a failure carries none, for example when the agent
				// returned no locations.
				if (commandResult.errors == null || !commandResult.errors.Any())
				{
					commandResult.errors = new[] { new executionError { message = Errors.Forest_BackupNoLocations } };
				}
			}

			return commandResult;
		}

		/// <summary>
		/// Walks the requested locations in order and pairs each with the first agent result having
		/// the same storage id; requested locations with no result are dropped silently. The first
		/// resolved path becomes path and the rest become alternatePath, with account, key and
		/// client settings copied from the request. A result without paths produces a warning
		/// naming its path, or its storage id when there is no path, and is left out.
		/// </summary>
		private static async Task<List<backupLocation>> GetAccessedLocations(locationAccessResult[] resolvedLocations, List<backupLocation> locations, IJobActionContext context)
		{
			var accessedLocations = new List<backupLocation>();

			foreach (var location in locations)
			{
				var access = resolvedLocations.FirstOrDefault(r => location.storageId.IsIdEqual(r.storageId));

				if (access == null)
				{
					continue;
				}

				if (access?.resolvedPaths?.Any() == true)
				{
					accessedLocations.Add(new backupLocation
					{
						account = location.account,
						key = location.key,
						storageId = location.storageId,
						path = access.resolvedPaths.FirstOrDefault(),
						alternatePath = access.resolvedPaths.Skip(1).ToArray(),
						useRestApi = location.useRestApi,
						storageClientType = location.storageClientType,
					});
				}
				else
				{
					var message = Messages.Forest_CannotAccessStorage;

					if (!string.IsNullOrEmpty(access.failure?.message))
					{
						message += access.failure?.message;
					}

					await context.Messages.ReportWarningAsync(message, access.path ?? access.storageId);
				}
			}

			return accessedLocations;
		}

		/// <summary>
		/// Configured storage ids are looked up one by one, and ids that no longer resolve are
		/// skipped. With no ids configured, the first enabled storage that is either local or a
		/// non-temporary network storage is used. An empty outcome throws NotFoundException.
		/// </summary>
		private async Task<List<GraphObject>> GetStorages(accessStoragesActionConfig actionConfig)
		{
			var storages = new List<GraphObject>();

			if (actionConfig?.storages?.Any() == true)
			{
				foreach (var st in actionConfig?.storages)
				{
					var storage = await RequestService.TryGetAsync(GraphPath.Build(GraphPath.Storages, st.id));

					if (storage != null)
					{
						storages.Add(storage);
					}
				}
			}
			else
			{
				var storage = await RequestService.SearchFirstAsync(GraphPath.Storages, options:
					new[]
					{
						new FilterOption($"{nameof(networkStorage.disabled)} eq false and ({nameof(networkStorage.type)} eq '{storageType.local}' or ({nameof(networkStorage.type)} eq '{storageType.network}' and {nameof(networkStorage.temporary)} eq false))")
					});

				if (storage == null)
				{
					throw new NotFoundException(Errors.Forest_DefaultStorageNotFound);
				}

				storages.Add(storage);
			}

			if (!storages.Any())
			{
				throw new NotFoundException(Errors.Forest_StoragesNotConfigured);
			}

			return storages;
		}

		/// <summary>
		/// A failure on a cloud storage is rethrown and aborts the action. Any other failing
		/// storage is logged, reported as a warning and left out, so the list can be shorter than
		/// the input.
		/// </summary>
		private async Task<List<backupLocation>> GetBackupLocations(List<GraphObject> storages, softLink managedHost, IJobActionContext context, string fileName, bool skipCloudStorages)
		{
			var locations = new List<backupLocation>();

			foreach (var storage in storages)
			{
				try
				{
					if (skipCloudStorages && IsCloudStorage(storage))
					{
						continue;
					}

					locations.Add(await GetLocationAsync(storage, managedHost, fileName));
				}
				catch (Exception ex)
				{
					Logger.Warn($"Failed to access storage location. Store: {storage}", ex);

					if (IsCloudStorage(storage))
					{
						throw;
					}

					await context.Messages.ReportWarningAsync(
						Messages.Forest_StorageAccessFailed,
						storage.GetName(),
						ex.Message);
				}
			}

			return locations;
		}

		private static bool IsNetworkStorage(GraphObject s)
		{
			// A storage without a type counts as Local, so it is never treated as network storage;
			// no storage at all is neither network nor cloud storage.
			return s?.Get(nameof(networkStorage.type), storageType.local) == storageType.network;
		}

		/// <summary>
		/// On-prem means network type without the cloudStorage flag.
		/// </summary>
		private static bool IsOnPremNetworkStorage(GraphObject s)
		{
			return IsNetworkStorage(s) && !IsCloudStorage(s);
		}

		/// <summary>
		/// A missing cloudStorage flag counts as false, and so does a null storage.
		/// </summary>
		private static bool IsCloudStorage(GraphObject s)
		{
			return s?.Get(nameof(networkStorage.cloudStorage), false) == true;
		}

		/// <summary>
		/// Runs before any location is acquired, so a byService job with no on-prem network storage
		/// fails early.
		/// </summary>
		private void CheckOnPremNetworkStorageRequirements(accessStoragesActionConfig actionConfig, IEnumerable<GraphObject> storages)
		{
			if (actionConfig.replicationOption == replicationOption.byService)
			{
				if (!storages.Any(IsOnPremNetworkStorage))
				{
					throw new NotFoundException(Errors.Forest_NetworkStorageIsRequired);
				}
			}
		}

		/// <summary>
		/// Fails when nothing was acquired or when every location reports the local file storage
		/// object type.
		/// </summary>
		private void CheckStoragesRequirements(IEnumerable<backupLocation> locations)
		{
			if (!locations.Any() || locations.All(a => a.GetObjectType() == "cyverex.graph.localFileStorage"))
			{
				throw new NotFoundException(Errors.Forest_StoragesNotConfigured);
			}
		}

		/// <summary>
		/// A storage counts as local when its type is local or absent. For each one the agent
		/// reports storage info for the stored location. On success the info is saved through
		/// localStorageService and the new location is written back onto the in-memory object; on
		/// null info the storage is left unchanged.
		/// </summary>
		private async Task UpdateLocalStoragesInfo(IEnumerable<GraphObject> storages, IJobActionContext context)
		{
			var localStores = storages.Where(a => a.Get(nameof(networkStorage.type), storageType.local) == storageType.local).ToList();

			foreach (var localStore in localStores)
			{
				var location = localStore.Get(nameof(localFileStorage.location), (string)null);

				var storageInfo = await GetStorageInfoAsync(location, context);

				if (storageInfo != null)
				{
					await localStorageService.UpdateStorageAsync(localStore.GetId(), storageInfo);

					localStore.Set(nameof(localFileStorage.location), storageInfo.location);
				}
			}
		}

		/// <summary>
		/// Converts every storage to networkStorage to read the cloud flag. Each cloud storage is
		/// acquired and probed, and an exception from either step propagates and stops the action.
		/// </summary>
		private async Task CheckCloudStoragesAsync(IEnumerable<GraphObject> storages, softLink host)
		{
			foreach (var cloudStorage in storages.Select(x => x.ToDerivedType<networkStorage>()).Where(s => s.cloudStorage))
			{
				var location = await GetStorageLocationAsync(cloudStorage, host);

				await CheckAccessCloudStorageAsync(location, cloudStorage);
			}
		}

		/// <summary>
		/// Builds a storage client from the account and key of the acquired location and reads the
		/// size of the path as a reachability probe; the size is discarded.
		/// </summary>
		private async Task<bool> CheckAccessCloudStorageAsync(storageLocation location, networkStorage storage)
		{
			var client = await _cloudDeploymentService.GetStorageClientAsync(storage, new passwordCredential()
			{
				name = location.account,
				password = location.key
			});

			_ = await client.GetSizeAsync(location.path);

			return true;
		}

		/// <summary>
		/// Exceptions are reported as a warning naming the host and location, and null is returned.
		/// Null is also returned when the result holds no storage info.
		/// </summary>
		private async Task<localStorageInfo> GetStorageInfoAsync(string storageLocation, IJobActionContext context)
		{
			try
			{
				var commandResult = await ExecuteCommandAsync<agentActionResult>(context,
					new storageInfoCommand
					{
						backupStoragePath = storageLocation
					});

				if (commandResult.commandResult is storageInfoCommandResult { storage: not null } result)
				{
					return result.storage;
				}
			}
			catch (Exception ex)
			{
				var actionConfig = context.GetConfig<agentActionConfig>();

				await context.Messages.ReportWarningAsync(
						Messages.Jobs_GetLocalStorageFailed,
						actionConfig.managedHost?.objectName,
						storageLocation,
						ex.Message);
			}

			return null;
		}

		/// <summary>
		/// Calls the acquireStorage action on the storage's graph path for write access, passing
		/// the host id and the host name, or the id when there is no name. A result that is null or
		/// not a storageLocation throws NotFoundException.
		/// </summary>
		private async Task<storageLocation> GetStorageLocationAsync(GraphObject storage, softLink host)
		{
			Logger.Info($"Accessing storage {storage}");
			var path = GraphPath.Build(storage.GetObjectPath(), "cyverex.graph.acquireStorage");

			storageLocation location = await RequestService.ExecuteActionAsync(
				path,
				new Dictionary<string, object>
				{
					["inititatorId"] = host?.id,
					["inititatorType"] = host?.objectName ?? host?.id,
					["readOnly"] = false
				}) as storageLocation;

			if (location == null)
			{
				throw new NotFoundException();
			}

			return location;
		}

		/// <summary>
		/// The backup path is the acquired path joined with the file name. alternatePath holds the
		/// DNS resolution of that path, useRestApi comes from the storage's useWebApi property, and
		/// the client type comes from the cloud deployment service.
		/// </summary>
		private async Task<backupLocation> GetLocationAsync(GraphObject storage, softLink host,
		   string fileName)
		{
			if (storage == null)
			{
				throw new NotFoundException();
			}

			var location = await GetStorageLocationAsync(storage, host);

			var path = PathUtils.PathCombine(location.path, fileName);

			var loc = new backupLocation
			{
				storageId = storage.GetId(),
				path = path,
				alternatePath = await dnsService.ResolveUncUriAsync(path),
				account = location.account,
				key = location.key,
				useRestApi = storage.Get<bool>("useWebApi"),
				storageClientType = _cloudDeploymentService.GetStorageClientType(storage.ToDerivedType<networkStorage>()),
			};

			return loc;
		}
	}
}
