/*
 * Works out which backup set a forest recovery job should open, gets read-only credentials for
 * that backup's storage, and sends a connect-storage command to an agent. It then turns the
 * agent's per-location outcome into an access result. The backup ID from the config can be
 * replaced by a replicated copy and then by a downloaded copy, both read from earlier action
 * results in the same job. Verification runs the same execution and reports each distinct error
 * message as critical. It is skipped when the action is already verified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cloud;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
  public sealed class AccessBackupAction : AgentAction
  {
    private readonly IDnsClientService dnsService;
    private readonly IBackupValidator backupValidator;
    private readonly ICloudDeploymentService cloudDeploymentService;

    public AccessBackupAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService, IDnsClientService dnsService, IBackupValidator backupValidator, ICloudDeploymentService cloudDeploymentService)
      : base(logger, agentTaskService, requestService)
    {
      this.dnsService = dnsService;
      this.backupValidator = backupValidator;
      this.cloudDeploymentService = cloudDeploymentService;
    }

    public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
      var config = context.GetConfig<accessBackupActionConfig>();
      EnsureArg.IsNotNull(config);

      this.Logger.Info(
        $"Starting the access backup action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

      // The configured backup ID is the fallback. A missing or empty ID stops the action before
      // any lookup.
      var targetBackupId = config.backupSet?.id;

      if (string.IsNullOrEmpty(targetBackupId))
      {
        throw new NotFoundException(Errors.Forest_BackupNotFound);
      }

      // A replication result only redirects the ID when one of its locations lists this backup as
      // its source. Otherwise the configured ID stays.
      var replicatedTask = context.JobContext.GetActionResult<backupReplicationActionResult>();
      if (replicatedTask?.locations != null && replicatedTask.locations.Any())
      {
        var targetReplicatedBackupLocation =
          replicatedTask.locations.FirstOrDefault(a => a.sourceBackupId.IsIdEqual(targetBackupId));
        if (targetReplicatedBackupLocation != null)
        {
          this.Logger.Info($"Accessing replicated backup {targetReplicatedBackupLocation.targetBackupId}. Source backup ID: {targetReplicatedBackupLocation}");

          targetBackupId = targetReplicatedBackupLocation.targetBackupId;
        }
      }

      // This check comes after the replication check, so a downloaded backup set wins over both
      // the replicated and the configured ID.
      var downloadTask = context.JobContext.GetActionResult<backupDownloadActionResult>();
      if (downloadTask?.backupSet != null)
      {
        targetBackupId = downloadTask.backupSet.id;
      }

      // The storage is expanded so that backup.storage is filled in for the credential request and
      // for the storage client type.
      var backup = await this.RequestService.TryGetAsync<backupSet>(
        GraphPath.Build(GraphPath.BackupSets, targetBackupId),
        null,
        new[] { new ExpandOption("storage") });

      if (backup == null || backup.location == null)
      {
        throw new NotFoundException(Errors.Forest_BackupNotFound);
      }

      if (backup?.storage == null)
      {
        throw new NotFoundException(Errors.Forest_BackupStorageNotFound);
      }

      // The passphrase is checked against the backup before any storage credentials are requested.
      this.backupValidator.CheckBackupPassword(backup, config.passphrase);

      var key = await GetAccessKeyAsync(backup?.storage, config.managedHost);

      // The original UNC location is sent together with its DNS-resolved form as an alternate
      // path. The API flag is read from the storage's "useWebApi" value.
      var connectStorage = new connectStorageCommand
      {
        backupPath = backup.location,
        backupAccessPassword = key.key,
        backupAccessUserName = key.account,
        useRestApi = backup.storage.Get<bool>("useWebApi"),
        storageClientType =
          this.cloudDeploymentService.GetStorageClientType(backup.storage.ToDerivedType<networkStorage>()),
        alternateBackupPath = await this.dnsService.ResolveUncUriAsync(backup.location)
      };

      // The result is built before the agent runs, so it carries the backup, storage and
      // passphrase even when the command fails.
      var result = new accessBackupActionResult
      {
        backupFile = connectStorage.backupPath,
        storageId = backup?.storage.GetId(),
        backup = backup?.ToSoftLink(),
        passphrase = config.passphrase
      };

      var agentResult = await ExecuteCommandAsync<accessStoragesActionResult>(context, connectStorage);

      result.executionResult = agentResult.executionResult;

      // When the agent reports success, the overall result still becomes a failure if the agent
      // returns no storage locations. It also becomes a failure if every location failed. For
      // example, with three locations where two failed, the agent's result is kept, errors holds
      // two entries, and paths come from all three.
      if (agentResult.executionResult != executionResult.failure)
      {
        if (!(agentResult.commandResult is accessStoragesCommandResult storageResult) ||
            storageResult.locations?.Any() != true)
        {
          result.executionResult = executionResult.failure;
        }
        else
        {
          if (storageResult.locations.All(a => a.failure != null))
          {
            result.executionResult = executionResult.failure;
          }

          result.errors = storageResult.locations
            ?.Where(a => a.failure != null)
            .Select(a => a.failure)
            .ToArray();

          result.resolvedFilePaths = storageResult.locations
            ?.Where(a => a.resolvedPaths != null)
            .SelectMany(a => a.resolvedPaths)
            .Where(a => a != null)
            .ToArray();
        }
      }

      return result;
    }

    public override Task<bool> CheckExecuteConditionsAsync(IJobActionContext context)
    {
      // Returning false skips execution only during a verification run where this action's config
      // is already verified.
      if (context.Verification && context.IsActionVerified<accessBackupActionConfig>())
      {
        this.Logger.Info($"Action {context.Name} is already verified");

        return Task.FromResult(false);
      }

      return Task.FromResult(true);
    }

    public override async Task<actionResult> VerifyAsync(IJobActionContext context)
    {
      try
      {
        var result = await ExecuteAsync(context);

        if (result.errors?.Any() == true)
        {
          // Errors that share a message are reported once.
          foreach (var error in result.errors.DistinctBy(a => a.message))
          {
            await this.ReportVerificationAsync(context, severity.critical, error.message);
          }
        }

        return context.UpdateVerifyExecutionResult(result);
      }
      catch (Exception e)
      {
        // An exception is reported as a critical verification entry and then rethrown unchanged.
        await this.ReportVerificationAsync(context, severity.critical, e.Message);

        throw;
      }
    }

    /// <summary>
    /// Throws NotFoundException when the backup has no storage. Otherwise it calls the graph action
    /// for storage credentials on that storage's path.
    /// </summary>
    private async Task<storageCredentials> GetAccessKeyAsync(GraphObject storage, softLink host)
    {
      if (storage == null)
      {
        throw new NotFoundException();
      }

      this.Logger.Info($"Accessing storage {storage}");

      var requestPath = GraphPath.Build(storage.GetObjectPath(), "cyverex.graph.getStorageCrendentials");
      // Credentials are always requested read-only. The initiator type falls back to the host ID
      // when the host has no object name.
      var requestParams = new Dictionary<string, object>
      {
        { "inititatorId", host?.id },
        { "inititatorType", host?.objectName ?? host?.id },
        { "readOnly", true }
      };

      // The response is cast with as, so a result of any other type comes back as null.
      return await this.RequestService.ExecuteActionAsync(requestPath, requestParams, ExecutionFlow.NewTask) as
        storageCredentials;
    }
  }
}
