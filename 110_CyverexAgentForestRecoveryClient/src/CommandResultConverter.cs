/*
 * Builds the AgentCommandResult reported for a workflow, either from the action results it
 * produced or from the exception that ended it. With exactly one result, the result's runtime type
 * picks a matching command result subtype and copies its payload. With several results, the
 * workflow name chooses the result kind instead. Then id, name, overall outcome and de-duplicated
 * errors and warnings are filled in from the context and all results. The exception overload skips
 * payload mapping and reports a single error. Both overloads return already completed tasks, so no
 * work runs asynchronously.
 */
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Client.Models;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.Agent.ForestRecovery.Client.Models.Guardian;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using log4net;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Client
{
  public class CommandResultConverter(ILog log) : ICommandResultConverter
  {
    private readonly ILog log = log;

    public Task<AgentCommandResult> CreateResultAsync(IWorkflowContext context, IEnumerable<ActionResult> results)
    {
      AgentCommandResult? result = null;
      // An empty sequence returns at once with a null value, so id, name and outcome are not set
      // for it.
      if (!results.Any())
      {
        return Task.FromResult(result);
      }

      // Count() enumerates the sequence again. If the single result matches none of the types
      // below, result stays null and becomes a plain AgentCommandResult further down.
      if (results.Count() == 1)
      {
        ActionResult? runResult = results.First();
        if (runResult is BackupActionResult backupActionResult)
        {
          result = new BackupCommandResult
          {
            backupSet = backupActionResult.Metadata,
            compressedMetadata = backupActionResult.CompressedMetadata
          };
        }
        else if (runResult is BackupCopyActionResult backupCopyActionResult)
        {
          result = new BackupCopyCommandResult
          {
            backupSet = backupCopyActionResult.Metadata,
            compressedMetadata = backupCopyActionResult.CompressedMetadata
          };
        }
        else if (runResult is StorageAccessResult storageAccessResult)
        {
          result = new AccessStoragesCommandResult
          {
            locations = storageAccessResult.Locations
          };
        }
        else if (runResult is StorageInfoResult storageResult)
        {
          result = new StorageInfoCommandResult
          {
            storage = storageResult.Info
          };
        }
        else if (runResult is RemoveBackupsResult removeBackupsResult)
        {
          result = new RemoveBackupCommandResult
          {
            storage = removeBackupsResult.Info
          };
        }
        else if (runResult is SimpleActionResult simpleActionResult)
        {
          result = new SimpleCommandResult
          {
            succeeded = simpleActionResult.Succeeded,
          };
        }
        else if (runResult is DCPromoActionResult dcPromoActionResult)
        {
          result = new DCPromoCommandResult
          {
            DCPromoResult = dcPromoActionResult.DCPromoResult,
          };
        }
        else if (runResult is HostInfoActionResult hostInfoActionResult)
        {
          result = new HostInfoCommandResult
          {
            hostInfo = hostInfoActionResult.HostInfo,
          };
        }
        else if (runResult is WindowsFeatureActionResult installFeatureAction)
        {
          result = new installFeatureCommandResult
          {
            rebootRequired = installFeatureAction.rebootRequired,
            state = installFeatureAction.state
          };
        }
        else if (runResult is HealthCheckActionResult healthCheckActionResult)
        {
          // A null TestResults gives a null testResults array, not an empty one.
          result = new CheckADHealthCommandResult
          {
            testResults = healthCheckActionResult.TestResults?.ToArray()
          };

        }
      }
      else if (string.Equals(context.Name, WorkflowSet.InPlaceRestore.ToString(), StringComparison.OrdinalIgnoreCase))
      {
        // Reached only with two or more results. The workflow name is compared case-insensitively
        // with the enum member's text, and an in-place restore carries no payload here.
        result = new InPlaceRestoreResult();
      }
      else if (string.Equals(context.Name, WorkflowSet.GetBackupMetadata.ToString(), StringComparison.OrdinalIgnoreCase))
      {
        // Only the first BackupInfoResult is used and the other results are ignored for the
        // payload, though they still count toward outcome and errors.
        var backupResult = results.OfType<BackupInfoResult>().FirstOrDefault();
        if (backupResult == null)
        {
          // Result stays null, so a payload-less AgentCommandResult is returned and its outcome
          // comes only from the action results.
          log.Error("Backup info was not retrieved");
        }
        else
        {
          result = new BackupInfoCommandResult
          {
            hostName = backupResult.DCName,
            dnsDomainName = backupResult.DnsDomainName,
            dnsForestName = backupResult.DnsForestName,
            domainGuid = backupResult.DomainGuid,
            domainMode = backupResult.DomainMode,
            domainSid = backupResult.DomainSid,
            netBiosDomainName = backupResult.NetBIOSDomainName,
            forestMode = backupResult.ForestMode,
            siteName = backupResult.SiteName,
            defaultPartition = backupResult.DefaultPartition,
          };
        }
      }

      // Covers unmatched types, workflows with no specific mapping and the missing backup info
      // case.
      result ??= new AgentCommandResult();
      result.id = context.Id;
      result.name = context.Name;
      // Starts as success and is only downgraded by the checks below.
      result.executionResult = ExecutionResult.success;

      // Precedence is cancelled, then failure (the service's executionResult has no aborted). For
      // example, one failed and one cancelled result report cancelled, and only when neither appears
      // is the outcome success.
      if (results.Any(l => l.ExecutionResult == ExecutionResult.cancelled)) result.executionResult = ExecutionResult.cancelled;
      else if (results.Any(l => l.ExecutionResult == ExecutionResult.failure)) result.executionResult = ExecutionResult.failure;

      // Results with null Errors are skipped, and DistinctBy keeps the first entry per message.
      // For example, two actions both reporting "Access denied" yield one error. Warnings on the
      // next line follow the same rule.
      result.errors = results.Where(l => l.Errors != null).SelectMany(l => l.Errors).DistinctBy(l => l.message).ToArray();
      result.warnings = results.Where(l => l.Warnings != null).SelectMany(l => l.Warnings).DistinctBy(l => l.message).ToArray();

      return Task.FromResult(result);
    }

    /// <summary>
    /// Used when the workflow throws instead of returning results, so no payload subtype is built.
    /// </summary>
    public Task<AgentCommandResult> CreateResultAsync(IWorkflowContext context, Exception ex)
    {
      // Cancellation is reported as cancelled. Any other exception marks the whole command a
      // failure.
      var executionResult = ex is OperationCanceledException ? ExecutionResult.cancelled : ExecutionResult.failure;
      var result = new AgentCommandResult();
      result.id = context.Id;
      result.name = context.Name;
      result.executionResult = executionResult;
      // The error list holds exactly the one entry built from the exception.
      result.errors = [ex.ToExecutionError()];
      return Task.FromResult(result);
    }
  }
}
