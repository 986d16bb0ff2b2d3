/*
 * Takes a full VSS backup and returns the compressed metadata of the resulting backup set. Before
 * starting, it refuses to run while Windows Update reports an update in progress, and it accesses
 * each configured backup location. The backup runs on the thread pool: writers are resolved from
 * configuration, polled until ready under a Polly retry policy that may try to start DFSR, and
 * then handed to the backup creator. The storage service turns the result into backup-set
 * metadata, which is serialized to JSON and compressed.
 */
using Cyverex.Agent.Backup;
using Cyverex.Agent.Backup.Contracts;
using Cyverex.Agent.Backup.Metadata;
using Cyverex.Agent.Backup.Options;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using Cyverex.Agent.VSS;
using Cyverex.ServiceManager.Common.Contracts.Compression;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using log4net;
using Microsoft.Extensions.Options;
using Polly;
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Agent.ForestRecovery
{
    public class BackupFull : AgentAction
    {
        private readonly IFactory<IVssBackupCreator> backupCreator;
        private readonly IStorageService storageService;
        private readonly IWUService wuService;
        private readonly IJsonSerializer jsonSerializer;
        private readonly ICompressionService compressionService;
        private readonly IFileReplicationService fileReplicationService;
        private readonly string[] vssWriters;
        private BackupConfig _backupConfig;

        public BackupFull(ILog log, IOptions<BackupConfig> options
            , IFactory<IVssBackupCreator> backupCreator
            , IStorageService storageService
            , IWUService wuService
            , IJsonSerializer jsonSerializer
            , ICompressionService compressionService
            , IFileReplicationService fileReplicationService) : base(log)
        {
            this.backupCreator = backupCreator;
            this.storageService = storageService;
            this.wuService = wuService;
            this.jsonSerializer = jsonSerializer;
            this.compressionService = compressionService;
            this.fileReplicationService = fileReplicationService;
            vssWriters = options.Value.VssWriters;
            _backupConfig = options.Value;
        }

        public override string Name => Resources.Actions.ActionName_BackupFull;

        public override AgentOp AgentOp => AgentOp.BackupFull;

        public override IEnumerable<string> ArgumentNames => new[] {
            nameof(WorkflowContext.BackupPath),
            nameof(WorkflowContext.AdminUserName),
            nameof(WorkflowContext.AdminUserPassword)
        };

        /// <summary>
        /// Maps configured writer names to the GUID constants on WriterClasses by a
        /// case-insensitive lookup of public static fields. A null or empty list falls back to the
        /// registry, NTDS and DFSR writers. An unknown name, or a field that is not a Guid, gives
        /// null and is dropped by OfType. So ["ntds", "Bogus"] yields only the NTDS GUID, and a
        /// list of only unknown names yields an empty array.
        /// </summary>
        public static Guid[] GetWritersByNames(string[] vssWriterNames)
        {
            if (vssWriterNames == null || vssWriterNames.Length == 0)
            {
                return new[] { WriterClasses.REGISTRY, WriterClasses.NTDS, WriterClasses.DFSR };
            }

            var writers = vssWriterNames.Select(name =>
            {
                var field = typeof(WriterClasses).GetField(name
                    , System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.IgnoreCase);

                return field?.GetValue(null);
            });

            return writers.OfType<Guid>().ToArray();
        }

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var ctx = parameters as WorkflowContext;

            // ExpandEnvironmentVariables throws ArgumentNullException itself for a null path, so
            // the check below only catches an empty result.
            string BackupPath = Environment.ExpandEnvironmentVariables(ctx.BackupPath);
            if (string.IsNullOrEmpty(BackupPath))
            {
                throw new ArgumentNullException(nameof(BackupPath));
            }

            var wuStatus = await wuService.GetStateAsync(CancellationToken);

            // This runs before any storage or VSS work, so an update in progress ends the action
            // with a failure result and no backup.
            if (wuStatus.IsUpdateInProgress == true)
            {
                return new ActionResult(ExecutionResult.failure)
                {
                    Errors = new[] { new ExecutionError() { message = Resources.Errors.Backup_WUIsInProgress } }
                };
            }

            // Exceptions from the storage service are not caught here, so one unreachable location
            // aborts the action before the backup starts.
            await TryAccessBackupLocationAsync(ctx.BackupLocations, context);

            var serverBackup = await InvokeFuncAsync(() =>
            {
                var writers = GetWritersByNames(vssWriters);

                // The creator instance is disposed after Make returns or throws.
                using (var backup = backupCreator.CreateInstance())
                {
                    WaitForWritersReady(context, () => backup.CheckWriters(writers));

                    return backup.Make(context, CancellationToken, BackupPath, ctx.AdminUserName, ctx.AdminUserPassword, ctx.PassPhrase, writers);
                }
            });

            // A missing controller list or missing machine info is treated like no backup at all,
            // and a failure result is returned before any metadata is built.
            if (serverBackup == null || serverBackup.ForestControllers == null || serverBackup.MachineInfo == null)
            {
                return new ActionResult(ExecutionResult.failure)
                {
                    Errors = new[] { new ExecutionError() { message = Resources.Errors.BackupMetadataEmpty } }
                };
            }

            var meta = await storageService.CreateBackupSetMetaAsync(serverBackup, BackupPath);

            var json = jsonSerializer.Serialize(meta, false);

            _log.Info($"BackupSet Metadata length={json.Length}");

            var compressedBuffer = await compressionService.CompressAsync(json);

            _log.Info($"Compressed BackupSet Metadata size={compressedBuffer.Length}");

            return new BackupActionResult(compressedBuffer);
        }

        private async Task TryAccessBackupLocationAsync(Contracts.Models.BackupLocation[] backupLocations, IOperationContext context)
        {
            if (backupLocations == null || !backupLocations.Any())
            {
                return;
            }

            foreach (var backupLocation in backupLocations)
            {
                _log.Info($"Try to access backup location {backupLocation.path}");
                // The resolved paths are discarded; only whether the call throws matters here.
                var locations = await storageService.AccessStorageAsync(backupLocation, false, context);
            }
        }

        private void WaitForWritersReady(Common.Contracts.IOperationContext context, Func<bool> action)
        {
            // The wait between attempts is the total readiness timeout divided by the number of
            // attempts. For example, a timeout of 300 with 10 attempts waits 30 seconds each time.
            var timeout = TimeSpan.FromSeconds(_backupConfig.VssWritersReadynessTimeout / _backupConfig.VssWritersReadynessAttempts);

            // Only VssException is retried, up to VssWritersReadynessAttempts times after the
            // first call. Any other exception, or a VssException after the last retry, propagates
            // out of the backup.
            var retryPolicy = Policy.Handle<VssException>()
                                    .WaitAndRetry(_backupConfig.VssWritersReadynessAttempts,
                                        attempt => timeout,
                                        onRetry: (ex, span) =>
                                        {
                                            if (ex is VssException vex)
                                            {
                                                // When the exception's payload lists the DFSR
                                                // writer, the retry first tries to start the DFSR
                                                // service. A failure to start is only logged, so the
                                                // retry still goes ahead.
                                                if (vex.Payload is IEnumerable<Guid> writers
                                                    && writers.Contains(WriterClasses.DFSR))
                                                {
                                                    try
                                                    {
                                                        _log.Info("Trying to start DFSR service");
                                                        fileReplicationService.Start();
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        _log.Warn(e.Message);
                                                    }
                                                }
                                            }

                                            _log.Warn(ex.Message);

                                            _log.Info($"Retrying in {span}");

                                            context?.Report($"{ex.Message} Retrying in {span}", Severity.Warning);
                                        });

            retryPolicy.Execute(action);
        }
    }
}
