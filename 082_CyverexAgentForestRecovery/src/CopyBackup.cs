/*
 * Copies, uploads or downloads a backup set depending on which storage locations the workflow
 * context supplies. InvokeAsync then serializes the returned backup-set metadata to JSON,
 * compresses it and wraps it in a BackupCopyActionResult. The branches are checked in a fixed
 * order, so a source and target that are both set always take the location-to-location copy, even
 * when either of them is cloud storage.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using log4net;
using Cyverex.ServiceManager.Common.Contracts.Compression;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using EnsureThat;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IStorageService = Cyverex.Agent.ForestRecovery.Storage.Contracts.IStorageService;

namespace Cyverex.Agent.ForestRecovery
{
    public class CopyBackup : AgentAction, IAgentAction
    {
        private readonly IStorageService storageService;
        private readonly IJsonSerializer jsonSerializer;
        private readonly ICompressionService compressionService;

        public CopyBackup(ILog log, IJsonSerializer jsonSerializer, ICompressionService compressionService, IStorageService storageService) : base(log)
        {
            this.storageService = storageService;
            this.jsonSerializer = jsonSerializer;
            this.compressionService = compressionService;
        }

        public override string Name => Resources.Actions.ActionName_CopyBackup;

        public override AgentOp AgentOp => AgentOp.CopyBackup;

        public override IEnumerable<string> ArgumentNames { get; } = new[]
        {
            nameof(WorkflowContext.BackupPath), nameof(WorkflowContext.BackupCopyPath), nameof(WorkflowContext.SourceLocation), nameof(WorkflowContext.TargetLocation)
        };

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var ctx = parameters as WorkflowContext;
            BackupSetMetadata backupSetMetadata;
            if (ctx.SourceLocation is not null && ctx.TargetLocation is not null)
            {
                // With both locations present, the storage service copies directly between them
                // and receives the cancellation token.
                backupSetMetadata = await storageService.CopyBackupAsync(ctx.SourceLocation, ctx.TargetLocation, context, CancellationToken);
            }
            else if (ctx.TargetLocation is not null && storageService.IsCloudStorage(ctx.TargetLocation))
            {
                // With only a cloud target, the local BackupPath is uploaded through a client
                // created for that target.
                backupSetMetadata = await storageService.UploadBackupAsync(ctx.BackupPath, ctx.TargetLocation.path,
                    await storageService.CreateStorageClientAsync(ctx.TargetLocation), context, CancellationToken);
            }
            else if (ctx.SourceLocation is not null && storageService.IsCloudStorage(ctx.SourceLocation))
            {
                // With only a cloud source, the backup is downloaded into the local BackupPath
                // through a client created for that source.
                backupSetMetadata = await storageService.DownloadBackupAsync(ctx.SourceLocation.path, ctx.BackupPath,
                    await storageService.CreateStorageClientAsync(ctx.SourceLocation), context, CancellationToken);
            }
            else
            {
                // In the remaining case, both the target path and BackupPath must be non-empty for
                // a plain local copy.
                EnsureArg.IsNotEmpty(ctx.TargetLocation.path);
                EnsureArg.IsNotEmpty(ctx.BackupPath);
                backupSetMetadata = await storageService.CopyBackupAsync(ctx.BackupPath, ctx.TargetLocation.path, context);
            }

            // The metadata from whichever branch ran is serialized. Only its length and its
            // compressed size are logged, not its content.
            var backupSetMetadataJson = jsonSerializer.Serialize(backupSetMetadata, false);
            _log.Debug($"BackupSet Metadata length={backupSetMetadataJson.Length}");

            // The compressed bytes are the action's only payload and are handed to the caller in
            // the result.
            var compressed = await compressionService.CompressAsync(backupSetMetadataJson);
            _log.Debug($"Compressed BackupSet Metadata size={compressed.Length}");
            return new BackupCopyActionResult(compressed);
        }
    }
}
