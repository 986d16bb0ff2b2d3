/*
 * Intercepts graph requests on backup sets and file storages. For a backup set delete, the
 * pre-delete step reads the backup while it still exists and stores it as this policy's request
 * data. The post-delete step uses that saved copy to remove the backup from its storage and
 * unregister it. The registerBackup, discoverBackups and replicate actions are each carried out by
 * a service here, and the policy then marks itself as the handler of the request.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.Management.Policies;

public sealed class BackupSetManagementPolicy : Policy.Contracts.Policy
{
	private readonly IEdmEntityType backupType;
	private readonly IEdmEntityType fileStorageType;
	private readonly IRequestService requestService;
	private readonly IBackupSetService backupSetService;
	private readonly IStorageServiceFactory serviceFactory;
	private readonly IReplicationService replicationService;
	private readonly IJobServices jobServices;

	public BackupSetManagementPolicy(ILog logger, ISchema schema, IStorageServiceFactory serviceFactory,
		IBackupSetService backupSetService, IReplicationService replicationService, IJobServices jobServices,
		IRequestService requestService) : base(logger, PolicyType.Static, BuiltinPolicyId.BackupSetManagement)
	{
		// Type lookups happen once here; IsBackupRequest and the IsMatch checks compare against
		// these stored types.
		this.backupType = schema.GetEntityType("cyverex.graph.backupSet");
		this.fileStorageType = schema.GetEntityType("cyverex.graph.fileStorage");
		this.requestService = requestService;
		this.serviceFactory = serviceFactory;
		this.backupSetService = backupSetService;
		this.replicationService = replicationService;
		this.jobServices = jobServices;
	}

	public override async Task PreDeleteAsync(DeleteRequest request)
	{
		if (IsBackupRequest(request))
		{
			// The read has to come before the delete, because the object can no longer be fetched
			// once it is gone.
			var backup = await requestService.TryGetAsync<backupSet>(request.Path.ToString(true),
				attributes: null, options: null, flow: ExecutionFlow.InternalOnly);
			// Keyed by this policy's Id so that PostDeleteAsync gets back the same object.
			request.SetPolicyData(Id, backup);
		}
	}

	public override async Task PostDeleteAsync(DeleteRequest request)
	{
		if (IsBackupRequest(request))
		{
			// The `as` cast gives null when no data was stored or it has another type, and the
			// null checks below then skip both steps.
			var backup = request.GetPolicyData(Id) as backupSet;

			if (backup?.storageId != null)
			{
				// If no service is found for the storage id, the storage-side deletion is skipped
				// but unregistration below still runs.
				var service = await serviceFactory.GetByIdAsync(backup?.storageId);

				if (service != null)
					await service.DeleteBackupAsync(backup);
			}

			// Unregistration does not depend on whether the storage-side deletion ran.
			if (backup?.id != null)
				await this.backupSetService.UnregisterBackupAsync(backup.id);
		}
	}

	public override async Task PreExecuteAsync(ActionRequest request)
	{
		if (request.IsMatch("registerBackup", this.fileStorageType))
		{
			var metadata = request.GetParameter<backupSetMetadata>("metadata", null);
			// An explicit hostId wins; for example, with no hostId and metadata.agentId "a1", the
			// host is looked up at the managed host path for "a1".
			var hostId = request.GetParameter<string>("hostId", null) ?? metadata?.agentId;
			var passphrase = request.GetParameter<string>("passphrase", null);

			if (metadata == null || string.IsNullOrEmpty(hostId))
				throw new BadRequestException();

			// An unknown host is reported as a bad request rather than as not found.
			var host = await this.requestService.TryGetAsync<managedHost>(
				GraphPath.Build(GraphPath.ManagedHosts, hostId), attributes: null, options: null,
				flow: ExecutionFlow.Silent);

			if (host == null)
				throw new BadRequestException();

			// The storage is the one addressed by the action path, taken from its last fileStorage
			// key.
			var storageId = request.Path.LastKeyByType(this.fileStorageType);

			var storage = await this.requestService.GetAsync<fileStorage>(
				GraphPath.Build(GraphPath.Storages, storageId), attributes: null, options: null,
				flow: ExecutionFlow.Silent);

			var result = await this.backupSetService.RegisterAsync(metadata, host, storage, passphrase);

			// The registered backup becomes the action's result.
			request.SetResult(result.Backup);
			request.SetHandlerId(Id);
		}
		else if (request.IsMatch("discoverBackups", this.fileStorageType))
		{
			// The job is created or updated and then started through its run action on the jobs
			// path.
			var job = await CreateDiscoveryJobAsync();

			logger.Info($"Starting the job {job}");
			await this.requestService.ExecuteActionAsync(
				GraphPath.Build(GraphPath.Jobs, job.GetId(), "cyverex.graph.run"), parameters: null);

			request.SetHandlerId(Id);
		}
		else if (request.IsMatch("replicate", this.backupType))
		{
			// The backup comes from the request path and the target storage from the id of the
			// softLink parameter.
			var backupId = request.Path.LastKeyByType(this.backupType);
			var targetId = request.GetParameter<softLink>("targetStorage", null);

			await this.replicationService.ReplicateBackupAsync(backupId, targetId.id, request.CancellationToken);
			request.SetHandlerId(Id);
		}
	}

	/// <summary>
	/// Derived entity types also count as backup requests.
	/// </summary>
	private bool IsBackupRequest(Request request) => request.EntityType.IsEqualOrDerivedFrom(this.backupType);

	/// <summary>
	/// Builds a system discovery job with a fixed template id and job version 1, saved with a
	/// version check. A failure is logged and rethrown, so the discoverBackups action fails.
	/// </summary>
	private async Task<job> CreateDiscoveryJobAsync()
	{
		try
		{
			var job = new backupDiscoveryJob
			{
				templateId = "10CF390C-4E20-484F-98DE-D9E6C7E530B5",
				name = Resources.Messages.StorageMgmt_BackupDiscoveryJob,
				actions = new[]
				{
					new backupDiscoveryActionConfig
					{
						name = Resources.Messages.StorageMgmt_BackupDiscoveryActionName,
						disabled = false,
						critical = true,
						version = 0
					}
				},
				version = 1
			};

			return await this.jobServices.CreateOrUpdateSystemJobAsync(job, UpdateBehaviour.VersionCheck, false, false);
		}
		catch (Exception ex)
		{
			logger.Warn("Failed to create a backup discovery job.", ex);
			throw;
		}
	}
}
