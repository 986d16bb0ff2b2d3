/*
 * Works out whether the disks behind the target folders for the directory database, its logs and
 * SYSVOL can hold a restore from installation media. It reads component file sizes from the
 * media's metadata.json and adds the size of matching files already in each target folder. Each
 * target is compared with its own volume's free space, and the totals are summed per volume. When
 * no single target fails, each volume is then checked against the combined need of all targets on
 * it. Errors and exceptions collect in one ActionResult, which InvokeAsync marks as failed.
 */
namespace Cyverex.Agent.ForestRecovery;

using Cyverex.Agent.Backup;
using Cyverex.Agent.Backup.Metadata;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// Check free space
/// </summary>
[Serializable]
public class CheckFreeSpace : AgentAction
{
    /// <summary>
    /// Used to map a target path to its volume key and to read that volume's free bytes;
    /// fileSerializer loads the backup metadata.
    /// </summary>
    private readonly IDiskVolumeService diskVolumeService;
    private readonly IFileSerializer fileSerializer;

    /// <summary>
    /// Initializes new instance of <see cref="CheckFreeSpace"/>
    /// </summary>
    /// <param name="logger">Logger</param>
    /// <param name="diskVolumeService">Disk volume service</param>
    /// <param name="fileSerializer">File serializer</param>
    public CheckFreeSpace(ILog logger, IDiskVolumeService diskVolumeService, IFileSerializer fileSerializer) : base(logger)
    {
        this.diskVolumeService = diskVolumeService;
        this.fileSerializer = fileSerializer;
    }

    /// <summary>
    /// Agent operation
    /// </summary>
    public override AgentOp AgentOp => AgentOp.CheckFreeSpace;

    /// <summary>
    /// Action name
    /// </summary>
    public override string Name => Resources.Actions.ActionName_CheckFreeSpace;

    /// <summary>
    /// Argument names
    /// </summary>
    public override IEnumerable<string> ArgumentNames => new[] { "InstallationMediaPath", "TargetSysvolPath", "TargetDBDirPath", "TargetLogDirPath" };

    /// <summary>
    /// Performs the main action
    /// </summary>
    /// <param name="parameters">Workflow parameters</param>
    /// <param name="context">Operation context</param>
    /// <returns>Result</returns>
    public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
    {
        // Every outcome, including exceptions from CheckTargetsAsync, is gathered here rather than
        // thrown to the caller.
        ActionResult actionResult = new();
        try
        {
            await CheckTargetsAsync(actionResult, parameters);
        }
        catch (Exception ex)
        {
            actionResult.AddException(ex);
        }

        // Only recorded errors force failure; otherwise ExecutionResult keeps whatever value
        // ActionResult starts with.
        if (actionResult.Errors?.Any() == true)
        {
            actionResult.ExecutionResult = ExecutionResult.failure;
        }

        // The informational report is sent whether or not errors were recorded.
        context.Report(string.Format(Messages.Action_FreeSpaceVerified, Environment.MachineName), Severity.Informational);
        return actionResult;
    }

    /// <summary>
    /// Checks free space for targets
    /// </summary>
    /// <param name="actionResult">ActionResult</param>
    /// <param name="parameters">IWorkflowContext</param>
    /// <returns>Task</returns>
    private async Task CheckTargetsAsync(ActionResult actionResult, IWorkflowContext parameters)
    {
        // parameters must be a WorkflowContext; otherwise the next line throws and InvokeAsync
        // records the exception.
        var workflowContext = parameters as WorkflowContext;
        string inputFilePath = workflowContext.InstallationMediaPath;
        _log.Info("Checking free space. Media: " + inputFilePath);

        // Define defaults for paths
        string targetDBDirPath = Environment.ExpandEnvironmentVariables(workflowContext.TargetDBDirPath ?? "%SYSTEMROOT%\\NTDS");
        string targetLogDirPath = Environment.ExpandEnvironmentVariables(workflowContext.TargetLogDirPath ?? "%SYSTEMROOT%\\NTDS");
        string targetSysvolPath = Environment.ExpandEnvironmentVariables(workflowContext.TargetSysvolPath ?? "%SYSTEMROOT%\\SYSVOL");

        _log.Info($"Dit path: {targetDBDirPath} Logs path: {targetLogDirPath} Sysvol path: {targetSysvolPath}");

        var metadata = new BackupMetadata();
        // Load receives metadata by ref, so it may replace the instance, which is why the null
        // check below is needed.
        fileSerializer.Load(Path.Combine(inputFilePath, "metadata.json"), ref metadata);

        // Get dit, logs, sysvol size
        long ditSize = 0;
        long logsSize = 0;
        long sysvolSize = 0;
        if (metadata != null)
        {
            // Get dit size
            if (metadata.Components?.Any() == true)
            {
                var adComponent = metadata?.Components.FirstOrDefault(a => a.Name == "Active Directory");
                if (adComponent?.Files != null)
                {
                    // The first .dit file is taken as the database; without one, ditSize is 0 and
                    // every file of the component counts toward logsSize.
                    var ditFile = adComponent.Files.FirstOrDefault(a => a.Path.EndsWith(".dit", StringComparison.OrdinalIgnoreCase));
                    ditSize = (long)(ditFile?.Size ?? 0);

                    // Every other file of the component counts as log data, not only .log files.
                    // For example, ntds.dit of 4 GB, edb.log of 10 MB and edb.chk of 8 KB give
                    // ditSize 4 GB and logsSize 10 MB plus 8 KB.
                    logsSize = adComponent.Files
                        .Where(a => a != ditFile)
                        .Sum(a => (long)a.Size);
                }

                var sysvolComponent = metadata.Components.FirstOrDefault(a => a.Name == "Sys Vol");
                if (sysvolComponent?.Files != null)
                {
                    sysvolSize = sysvolComponent.Files.Sum(a => (long)a.Size);
                }
            }
        }

        _log.Info($"Dit size: {ditSize} Logs size: {logsSize} Sysvol size: {sysvolSize}");
        // Maps each volume key from GetVolumeAsync to the bytes that all targets on that volume
        // need together.
        var volumes = new Dictionary<string, long>();

        // A local function, so it can add to actionResult and volumes directly. A failure for one
        // target is logged and recorded, and the remaining targets are still checked.
        async Task CheckTarget(string targetPath, long componentSize, string message, Func<long> cleanup)
        {
            _log.Info("Checking free space: " + targetPath);
            try
            {
                // The size of matching files already at the target is added to the required space.
                // cleanup runs inside the try, so its exceptions are recorded like any other.
                var additionalSize = cleanup();

                componentSize += additionalSize;

                // Get volume for free space check
                var volume = await diskVolumeService.GetVolumeAsync(targetPath);

                long free = await diskVolumeService.GetVolumeFreeSpaceAsync(volume);
                // This compares one target against its volume on its own. Two targets that each
                // fit can still overflow a shared volume, which the loop after all three checks
                // catches.
                if (free < componentSize)
                {
                    actionResult.AddError(new ExecutionError
                    {
                        message = message
                    });
                }

                // Targets on the same volume add up. For example, a 10 GB database and 1 GB of
                // logs, both on one volume, give an entry of 11 GB.
                if (volumes.ContainsKey(volume))
                {
                    volumes[volume] += componentSize;
                }
                else
                {
                    volumes.TryAdd(volume, componentSize);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Failed to check free space: " + targetPath, ex);
                actionResult.AddException(ex);
            }
        }

        // The cleanup sizes are passed as delegates so that they are computed inside CheckTarget's
        // try block.
        long GetDBCleanupSize()
        {
            return GetCleanupSize(targetDBDirPath, "*.dit", "*.edb", "*.chk", "*.jfm");
        }

        long GetLogCleanupSize()
        {
            return GetCleanupSize(targetLogDirPath, "*.log", "*.jrs");
        }

        long GetSysvolCleanupSize()
        {
            return GetCleanupDirectorySize(targetSysvolPath);
        }

        // The three checks fill volumes in turn; their order does not change the per-volume
        // totals.
        await CheckTarget(targetDBDirPath, ditSize, string.Format(Errors.RestoreNoDiskSpaceAD, targetDBDirPath), GetDBCleanupSize);

        // Logs drive could be the same as dit, so we should add dit+logs size together
        await CheckTarget(targetLogDirPath, logsSize, string.Format(Errors.RestoreNoDiskSpaceLogs, targetLogDirPath), GetLogCleanupSize);

        await CheckTarget(targetSysvolPath, sysvolSize, string.Format(Errors.RestoreNoDiskSpaceSysvol, targetSysvolPath), GetSysvolCleanupSize);

        // The cumulative check runs only when no per-target error exists. For example, with 10.5
        // GB free, 10 GB and 1 GB each pass alone, but the 11 GB total adds RestoreNoDiskSpace for
        // that volume.
        if (actionResult.Errors?.Any() != true)
        {
            // Check same drives cumulative free space
            foreach (var volume in volumes)
            {
                long free = await diskVolumeService.GetVolumeFreeSpaceAsync(volume.Key);

                if (free < volume.Value)
                {
                    string format = string.Format(Errors.RestoreNoDiskSpace, volume.Key);
                    actionResult.AddError(new ExecutionError
                    {
                        message = format
                    });
                }
            }
        }
    }

    /// <summary>
    /// Get total size of files to cleanup
    /// </summary>
    /// <param name="path">Path</param>
    /// <param name="patterns">Patterns</param>
    /// <returns></returns>
    private long GetCleanupSize(string path, params string[] patterns)
    {
        // A folder that does not exist yet holds nothing to add, so it contributes 0.
        if (!Directory.Exists(path))
        {
            return 0;
        }

        long directorySize = 0;

        foreach (var pattern in patterns)
        {
            try
            {
                // Only files directly in the folder are counted; subfolders are ignored.
                var files = Directory.EnumerateFiles(path, pattern, SearchOption.TopDirectoryOnly);

                foreach (var file in files)
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);

                        directorySize += fileInfo.Length;
                    }
                    catch (Exception ex)
                    {
                        // A file whose size cannot be read is skipped, so the total leaves it out
                        // rather than aborting.
                        _log.Warn($"Failed to get file size {file}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to get cleanup size {path}", ex);
            }
        }

        _log.Info($"Total file size to cleanup {directorySize}. Folder {path} ");
        return directorySize;
    }

    /// <summary>
    /// Get total size of files to cleanup
    /// </summary>
    /// <param name="path">Path</param>
    /// <returns></returns>
    private long GetCleanupDirectorySize(string path)
    {
        // A missing SYSVOL folder contributes 0 bytes.
        if (!Directory.Exists(path))
        {
            return 0;
        }

        long directorySize = 0;

        try
        {
            // Get directory depth, to have the deepest directory first
            var directoryNames = FileEnumerator.EnumDirectories(path, "*", true)
                .OrderByDescending(a => a.Length)
                .ToArray();

            foreach (var directoryName in directoryNames)
            {
                directorySize += GetCleanupSize(directoryName);
            }
        }
        catch (Exception ex)
        {
            // Enumeration failure is logged at error level, and whatever was summed before it is
            // still returned.
            _log.Error($"Failed to get cleanup size {path}", ex);
        }

        _log.Info($"Total file size to cleanup {directorySize}. Folder {path}");
        return directorySize;
    }
}
